/*
 * Tracks the state while the rows of an invoice's item table are read one at a time, and turns the
 * rows the classifier marks as items into PositionsZeile entries. For each row, MerkeZeilenlage
 * updates the vertical gap and closing flags, and SchreibeFort then acts on the row's class.
 * SchreibeFort reads AbstandDavor, so MerkeZeilenlage must run for a row before that row's befund
 * is passed on. Text rows either become long text of the last item or are held in KopfBlock when
 * they look like the block above the next item. Schliesse flushes any held rows at the end.
 */
using System.Buffers;
using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

/// <summary>
/// Liest die Rohdaten einer Rechnung anhand einer deklarierten Vorlage.
/// </summary>
public static partial class RechnungsExtraktor
{
    /// <summary>Ein erkannter Adressblock eines Geschäftspartners.</summary>
    /// <param name="PlzOrtIndex">Die Zeile, in der PLZ und Ort gemeinsam stehen.</param>
    /// <param name="StartX">Die x-Position, ab der die Zeile in das Adressfeld reicht.</param>
    internal sealed partial record Adressblock(int Start, int PlzOrtIndex, double StartX, IReadOnlyList<(int Index, string Text, WertKandidat Ziel)> Zeilen);

    /// <summary>Der Entwurf einer Position aus dem Befund ihrer Wertezeile.</summary>
    private sealed class PositionsEntwurf(ZeilenBefund befund)
    {
        public decimal Preiseinheit { get; set; } = 1;
        public string Pos { get; set; } = string.Empty;
        public List<string> Bezeichnung { get; set; } = [];
        public ZeilenBefund Befund { get; } = befund;
        public int Index => Befund.Index;
        public List<(TextWort Wort, double Abstand)> Werte => Befund.Werte;
        /// <summary>
        /// Quantity and unit price start as the befund's words but can be replaced, while Gesamt
        /// stays fixed.
        /// </summary>
        public TextWort Menge { get; set; } = befund.Menge;
        public TextWort Einzelpreis { get; set; } = befund.Einzelpreis;
        /// <summary>
        /// The null-forgiving access requires that a draft is only built from a befund that has a
        /// total.
        /// </summary>
        public TextWort Gesamt { get; } = befund.Gesamt!;
        public decimal MengeWert { get; set; }
        public bool PreisGueltig { get; set; }
        public decimal GesamtWert { get; set; }
        public decimal EinzelpreisWert { get; set; }

        /// <summary>Der im PDF gedruckte Einzelpreis.</summary>
        public decimal? GedruckterPreis { get; set; }
        public TextWort? PosWort { get; set; }
        public bool PosGueltig { get; set; }
        public double BezeichnungsEnde { get; set; }
        public double PreisAnfang { get; set; }
        /// <summary>
        /// An optional split of one text into article number and designation, at the given
        /// x-position.
        /// </summary>
        public (string Artikel, string Bezeichnung, double X)? Trennung { get; set; }
    }

    /// <summary>Der Zustand unterwegs beim Lesen der Positionszeilen.</summary>
    private sealed class PositionsLauf
    {
        /// <summary>
        /// Caps how many lines count as the block above a value row, both when recording the block
        /// over the first item and when looking ahead for the next one.
        /// </summary>
        private const int MaxZeilenUeberWerten = 6;

        public List<PositionsZeile> Positionen { get; } = [];

        /// <summary>Die optional gelesenen Positionen nach Index.</summary>
        public List<int> Optionale { get; } = [];
        /// <summary>
        /// Each entry holds the index of the item it was taken with, followed by the split's parts
        /// and x-position.
        /// </summary>
        public List<(int Index, string Artikel, string Bezeichnung, double X)> ArtikelTrennung { get; } = [];
        /// <summary>
        /// The index is LetztePosition at the time, so it is -1 for an article row that comes
        /// before the first item.
        /// </summary>
        public List<(int Index, List<(TextWort Wort, double Abstand)> Werte)> ArtikelFolge { get; } = [];
        /// <summary>
        /// -1 means no item has been taken yet; footer detection, long-text closing and group
        /// titles only act once this is 0 or more.
        /// </summary>
        public int LetztePosition { get; set; } = -1;
        public int UebertragSeite { get; set; } = -1;
        public int VorherSeite { get; set; } = -1;
        /// <summary>
        /// Line heights below 7 are raised to 7, so the gap that closes long text is at least 8 × 7
        /// = 56.
        /// </summary>
        public double VorherHoehe { get; set; } = 7d;
        /// <summary>
        /// The vertical distance from the last remembered line on the same page. It is NaN for the
        /// first line of a page or for an empty line.
        /// </summary>
        public double AbstandDavor { get; private set; } = double.NaN;
        /// <summary>
        /// AbstandDavor as it was when the first item was taken, and NaN until then.
        /// </summary>
        public double ErsteWertezeileAbstand { get; private set; } = double.NaN;
        /// <summary>
        /// The page, Y and first word of each content line seen before the first item, in reading
        /// order.
        /// </summary>
        private readonly List<(int Seite, double Y, TextWort Wort)> _zeilenVorErster = [];
        /// <summary>
        /// The pattern and x-position of the evenly spaced lines directly above the first value
        /// row, top to bottom.
        /// </summary>
        private List<(string Muster, double X)> KopfUeberErster { get; set; } = [];

        public PositionsLauf(
            IReadOnlyList<List<TextWort>> zeilen,
            RechnungTemplate template,
            bool positionLangtext,
            Blockmodell blockmodell,
            List<SpaltenBand> satzBaender,
            List<int> kopfIndizes,
            int endeIndex)
        {
            Zeilen = zeilen;
            Template = template;
            PositionLangtext = positionLangtext;
            Blockmodell = blockmodell;
            SatzBaender = satzBaender;
            KopfIndizes = kopfIndizes;
            EndeIndex = endeIndex;
            // The constructor requires at least one header index, because the first header anchors
            // most of the column lookups below.
            ErsterKopf = kopfIndizes[0];
            KopfSeiten = KopfJeSeite(zeilen, template, kopfIndizes);
            Schnitte = Seitenschnitte(zeilen, template, kopfIndizes, endeIndex);
            // TryAdd keeps the headers found per page and only fills pages that have a table start
            // but no header of their own.
            foreach (var (seite, kopf) in Schnitte.Anfang) KopfSeiten.TryAdd(seite, kopf);
            Zusatz = ZusatzSpalten.Aus(template.Spalten, template.Steuerkennzeichen);
            SternKennzeichen = RechnungsExtraktor.SternKennzeichen(zeilen, template.Steuerkennzeichen);
            // A quantity is assumed only when the template has no Menge column but does have a
            // Gesamt column.
            MengeAngenommen = template.Spalten.All(s => s.Rolle != "Menge")
                && template.Spalten.Any(s => s.Rolle == "Gesamt");
            ZeilenRegel = ZeilenRegelSchalter.Aus(template);
            MengeVorBezeichnung = RechnungsExtraktor.MengeVorBezeichnung(template.Spalten);
            // The article column is only searched for in the layout when the template's extra
            // columns do not already supply one.
            ArtikelSpalte = Zusatz.HatArtikel ? null : FindeArtikelSpalte(zeilen, ErsterKopf, blockmodell);
            BezeichnungKopfEnde = RechnungsExtraktor.BezeichnungKopfEnde(zeilen, ErsterKopf);
            RabattSpalten = RechnungsExtraktor.RabattSpalten(zeilen, ErsterKopf);
            RabattSpalten.AddRange(Zusatz.Baender("RabattProzent"));
            RabattSpalten.AddRange(Zusatz.Baender("RabattBetrag"));
            // When the header line also carries the item prefix, reading starts on the header
            // itself instead of the line after it.
            SchleifenStart = template.KopfIstPositionsPraefix ? ErsterKopf : ErsterKopf + 1;
            // A header label that is a marker gives a left edge of 0 rather than one learned from
            // the lines between header and end.
            TabelleLinks = RechnungTemplate.IstMarker(template.TabellenKopfLabel)
                ? 0d : SpaltenLerner.TabellenLinks(zeilen, ErsterKopf, ErsterKopf + 1, endeIndex);
        }

        public IReadOnlyList<List<TextWort>> Zeilen { get; }
        public RechnungTemplate Template { get; }
        public bool PositionLangtext { get; }
        public Blockmodell Blockmodell { get; }
        public List<SpaltenBand> SatzBaender { get; }
        public List<int> KopfIndizes { get; }
        public int EndeIndex { get; }
        public int ErsterKopf { get; }
        public Dictionary<int, int> KopfSeiten { get; }
        public SeitenSchnitte Schnitte { get; }
        public ZusatzSpalten Zusatz { get; }
        public HashSet<string> SternKennzeichen { get; }
        public bool MengeAngenommen { get; }
        public ZeilenRegelSchalter ZeilenRegel { get; }
        public bool MengeVorBezeichnung { get; }
        public (double VonX, double BisX, double Y, bool Endlos)? ArtikelSpalte { get; }
        public double? BezeichnungKopfEnde { get; }
        public List<(double Von, double Bis)> RabattSpalten { get; }
        public int SchleifenStart { get; }
        public double TabelleLinks { get; }
        public bool ArtikelMitLuecke { get; set; }
        public int MengenMitKomma { get; set; }
        public int MengenGanzzahlig { get; set; }
        public bool NaechsterKopfGesehen { get; set; }
        public bool BelegfussGesehen { get; set; }
        public bool LangtextGeschlossen { get; set; }
        public double VorherY { get; set; }
        private List<List<(TextWort Wort, double Abstand)>>? KopfBlock { get; set; }
        public (string Nr, string Einheit)? PositionsKopf { get; set; }

        public void MerkeZeilenlage(List<TextWort> zeile, List<(TextWort Wort, double Abstand)> werte, bool istKopfZeile)
        {
            if (istKopfZeile) NaechsterKopfGesehen = true;
            // Payment or sum-block rows only mark the document footer once at least one item
            // exists.
            if (LetztePosition >= 0 && !BelegfussGesehen && (IstZahlungstextzeile(werte) || IstSummenblockZeile(werte))) BelegfussGesehen = true;
            // On a page change VorherY becomes NaN, so the gap computed next is NaN and no
            // cross-page gap can close or open a block.
            if (zeile.Count > 0 && VorherSeite != zeile[0].Seite) { LangtextGeschlossen = false; VorherY = double.NaN; VorherSeite = zeile[0].Seite; }
            AbstandDavor = zeile.Count > 0 && VorherSeite == zeile[0].Seite ? VorherY - zeile[0].Y : double.NaN;
            // A gap larger than eight line heights closes the long text. For example, with a
            // previous height of 10, a gap of 85 closes it and a gap of 75 does not.
            if (LetztePosition >= 0 && zeile.Count > 0 && VorherSeite == zeile[0].Seite && VorherY - zeile[0].Y > VorherHoehe * 8) LangtextGeschlossen = true;
            if (LetztePosition >= 0 && IstFortsetzungsvermerk(werte)) LangtextGeschlossen = true;
            // Frame rows and header rows leave VorherY unchanged, so the next gap is measured from
            // the last real content line across them.
            if (zeile.Count > 0 && !IstRahmenzeile(werte) && !istKopfZeile)
            {
                if (LetztePosition < 0) _zeilenVorErster.Add((zeile[0].Seite, zeile[0].Y, werte[0].Wort));
                VorherY = zeile[0].Y;
                VorherHoehe = Math.Max(zeile.Max(w => w.Hoehe), 7);
            }
        }

        private void UebernimmPosition(ZeilenBefund befund)
        {
            PositionsKopf = null;
            // Only for the first item are the gap before it and the pattern block above it
            // captured, and later items are compared against these.
            if (Positionen.Count == 0) { ErsteWertezeileAbstand = AbstandDavor; KopfUeberErster = TextUeberDenWerten(befund.Zeile[0]); }
            // The count is read before Add, so it equals the index the new item receives.
            if (befund.Optional) Optionale.Add(Positionen.Count);
            Positionen.Add(befund.Position);
            LetztePosition = Positionen.Count - 1;
            BelegfussGesehen = false;
            NaechsterKopfGesehen = false;
            // Quantities are counted as decimal or whole only for rows with a total. "1,5" and
            // "2.25" count as decimal, while "3" counts as whole.
            if (befund.Gesamt is not null) { if (Regex.IsMatch(befund.Menge.Text, @"\d[,.]\d")) MengenMitKomma++; else MengenGanzzahlig++; }
            LangtextGeschlossen = false;
            // Vertical tracking restarts at the value row, so following text gaps are measured
            // from the item itself.
            VorherY = befund.Zeile[0].Y;
            VorherHoehe = Math.Max(befund.Zeile.Max(w => w.Hoehe), 7d);
            if (befund.Trennung is { } tl) ArtikelTrennung.Add((LetztePosition, tl.Artikel, tl.Bezeichnung, tl.X));
        }

        public void SchreibeFort(ZeilenBefund befund)
        {
            // A row counts as long text only when its class belongs to the last item and it sits
            // below that item.
            var langtext = IstTextDerLetztenPosition(befund.Klasse) && befund.UnterPosition;
            // Held rows are returned as long text once a row arrives that is neither long text nor
            // an item. They only become the next item's description if an item row follows them
            // directly.
            if (KopfBlock != null && !langtext && befund.Klasse != Zeilenklasse.Position) GibKopfBlockZurueck();
            switch (befund.Klasse)
            {
                case Zeilenklasse.Gruppentitel:
                    // A group title only counts as the next header once an item exists.
                    NaechsterKopfGesehen = LetztePosition >= 0;
                    break;
                case Zeilenklasse.Positionskopf:
                    PositionsKopf = befund.Kopf;
                    break;
                case Zeilenklasse.Artikelfolge:
                    ArtikelFolge.Add((LetztePosition, befund.Werte));
                    break;
                case Zeilenklasse.Position:
                    UebernimmPosition(befund);
                    // The held rows are attached after the item is taken, so they go to the new
                    // item instead of the previous one.
                    if (KopfBlock != null) HaengeKopfBlockAn();
                    break;
                default:
                    // Rows are added to an open block, or a new block is started when they look
                    // like the start of the block above the next item. Otherwise they are appended
                    // as follow-up text of the last item.
                    if (langtext)
                    {
                        if (KopfBlock != null)
                            KopfBlock.Add(befund.Werte);
                        else if (PositionLangtext && StehtUeberDerNaechstenPosition(befund.Index))
                            KopfBlock = [befund.Werte];
                        else
                            HaengeFolgezeileAn(Positionen, LetztePosition, befund.Werte, Template, PositionLangtext);
                    }
                    break;
            }
        }

        /// <summary>
        /// Must be called after the last row, because otherwise rows still held in KopfBlock would
        /// belong to no item.
        /// </summary>
        public void Schliesse()
        {
            if (KopfBlock != null) GibKopfBlockZurueck();
        }

        /// <summary>Die vorgemerkten Zeilen doch als Langtext an die letzte Position anhängen.</summary>
        private void GibKopfBlockZurueck()
        {
            // KopfBlock is cleared before appending, so the item list ends without a pending block
            // even if appending adds nothing.
            var block = KopfBlock!;
            KopfBlock = null;
            foreach (var werte in block)
                HaengeFolgezeileAn(Positionen, LetztePosition, werte, Template, PositionLangtext);
        }

        /// <summary>Die vorgemerkten Zeilen der eben genommenen Position als Beschreibung voranstellen.</summary>
        private void HaengeKopfBlockAn()
        {
            // Each held row becomes one line of its trimmed words joined with spaces, leaving out
            // separator lines. Rows that end up empty are dropped.
            var texte = KopfBlock!
                .Select(werte => string.Join(" ", werte.Select(t => t.Wort.Text.Trim()).Where(t => t.Length > 0 && !IstTrennlinie(t))))
                .Where(t => t.Length > 0)
                .ToList();
            KopfBlock = null;
            var position = Positionen[LetztePosition];
            // If the first line already appears in the designation or description, the whole block
            // is dropped. KopfBlock has already been cleared at this point, so these rows are not
            // appended anywhere else.
            if (texte.Count == 0
                || position.Bezeichnung.Contains(texte[0], StringComparison.Ordinal)
                || position.Beschreibung.Contains(texte[0], StringComparison.Ordinal)) return;
            var text = string.Join("\n", texte);
            // The block is placed before any existing description, separated by a line break.
            Positionen[LetztePosition] = position.MitBeschreibung(position.Beschreibung.Length == 0 ? text : text + "\n" + position.Beschreibung);
        }

        /// <summary>
        /// Each digit becomes '#', so "Pos. 12" gives "Pos. ##" and lines differing only in numbers
        /// match.
        /// </summary>
        private static string Muster(TextWort wort) => Regex.Replace(wort.Text.Trim(), @"\d", "#");

        /// <summary>Die gleichmäßig gestaffelten Zeilen unmittelbar über der ersten Wertezeile, als Muster mit ihrer x-Position.</summary>
        private List<(string Muster, double X)> TextUeberDenWerten(TextWort werteZeile)
        {
            var block = new List<(string Muster, double X)>();
            var y = werteZeile.Y;
            var groessterAbstand = 0d;
            var kleinsterAbstand = double.MaxValue;
            // Walks backward from the most recent line, so the block grows upward from the value
            // row.
            for (var i = _zeilenVorErster.Count - 1; i >= 0 && block.Count < MaxZeilenUeberWerten; i--)
            {
                var (seite, zeileY, wort) = _zeilenVorErster[i];
                // Words on the value row's own line, within 0.5 in Y, are skipped rather than
                // ending the block.
                if (seite == werteZeile.Seite && Math.Abs(zeileY - werteZeile.Y) < 0.5) continue;
                var abstand = zeileY - y;
                // Stops at another page, at a line not above the previous one, or when the largest
                // gap exceeds 1.25 times the smallest. With gaps 12 and 12, a gap of 14 still fits
                // (14 ≤ 15), but a gap of 16 stops the walk.
                if (seite != werteZeile.Seite || abstand <= 0
                    || Math.Max(groessterAbstand, abstand) > Math.Min(kleinsterAbstand, abstand) * 1.25) break;
                groessterAbstand = Math.Max(groessterAbstand, abstand);
                kleinsterAbstand = Math.Min(kleinsterAbstand, abstand);
                // Inserting at the front keeps the result in top-to-bottom order.
                block.Insert(0, (Muster(wort), wort.X));
                y = zeileY;
            }
            return block;
        }

        /// <summary>
        /// Ob die Zeile den Block über der Wertezeile der folgenden Position eröffnet – im selben Aufbau wie der Block über der ersten Position.
        /// </summary>
        private bool StehtUeberDerNaechstenPosition(int index)
        {
            // Without a recorded first block, a first gap, or a positive gap before this row, no
            // held block is started.
            if (KopfUeberErster.Count == 0 || double.IsNaN(ErsteWertezeileAbstand) || !(AbstandDavor > 0d)) return false;
            var zeile = Zeilen[index];
            // The block starts with the row's leftmost non-blank word. First requires the row to
            // contain at least one such word.
            var block = new List<TextWort> { zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).First() };
            var y = zeile[0].Y;
            var groessterAbstand = 0d;
            var kleinsterAbstand = double.MaxValue;
            // Looks ahead at most MaxZeilenUeberWerten rows and never past EndeIndex.
            for (var i = index + 1; i < EndeIndex && i <= index + MaxZeilenUeberWerten; i++)
            {
                var werte = Zeilen[i]
                    .Where(w => !string.IsNullOrWhiteSpace(w.Text))
                    .Select(w => (Wort: w, Mitte: w.X + w.Breite / 2d))
                    .OrderBy(t => t.Mitte)
                    .ToList();
                if (werte.Count == 0) continue;
                var abstand = y - werte[0].Wort.Y;
                // The lines must stay on the same page and move steadily down. Empty rows are
                // skipped without breaking the run.
                if (werte[0].Wort.Seite != zeile[0].Seite || abstand <= 0d) return false;
                groessterAbstand = Math.Max(groessterAbstand, abstand);
                kleinsterAbstand = Math.Min(kleinsterAbstand, abstand);
                // The same evenness rule as in TextUeberDenWerten applies: the largest gap may be
                // at most 1.25 times the smallest.
                if (groessterAbstand > kleinsterAbstand * 1.25) return false;
                var gesamt = FindeWert(werte, Template.Spalten, "Gesamt", Blockmodell);
                // The first row with a money total decides the result. It must also have a
                // quantity and must not be a sum or payment row. For example, with a largest gap
                // of 10 in the block, the gap before this row must be at least 16, and the first
                // item's gap at most 12.5.
                if (gesamt != null && IstGeldwertPosition(gesamt.Text))
                    return FindeWert(werte, Template.Spalten, "Menge", Blockmodell) != null
                        && !IstSummenblockZeile(werte)
                        && !IstZahlungstextzeile(werte)
                        && AbstandDavor >= groessterAbstand * 1.6
                        && ErsteWertezeileAbstand <= groessterAbstand * 1.25
                        && GleicherAufbau(block);
                // The stored word is the leftmost by X, while the row was ordered by word centre
                // for the value lookup.
                block.Add(werte.Select(t => t.Wort).OrderBy(w => w.X).First());
                y = werte[0].Wort.Y;
            }
            return false;
        }

        /// <summary>
        /// Compares the lines against the last entries of the first item's block, aligned at the
        /// bottom. Each pattern must be equal and each x-position within 3.
        /// </summary>
        private bool GleicherAufbau(List<TextWort> block)
        {
            if (block.Count > KopfUeberErster.Count) return false;
            var kopf = KopfUeberErster.Skip(KopfUeberErster.Count - block.Count).ToList();
            return block.Zip(kopf).All(p => Muster(p.First) == p.Second.Muster && Math.Abs(p.First.X - p.Second.X) <= 3d);
        }
    }

    public sealed partial class PositionsZeile
    {
        /// <summary>
        /// Leaves the description empty.
        /// </summary>
        public PositionsZeile(string position, string bezeichnung, decimal menge, decimal einzelpreis, decimal gesamt, int seite, double x, double y)
            : this(position, bezeichnung, string.Empty, menge, einzelpreis, gesamt, seite, x, y)
        {
        }

        public PositionsZeile(string position, string bezeichnung, string beschreibung, decimal menge, decimal einzelpreis, decimal gesamt, int seite, double x, double y)
        {
            Position = position;
            Bezeichnung = bezeichnung;
            Beschreibung = beschreibung;
            Menge = menge;
            Einzelpreis = einzelpreis;
            Gesamt = gesamt;
            Seite = seite;
            X = x;
            Y = y;
        }

        /// <summary>
        /// NummerAusPdf can only be set here, and the shorter constructors leave it false.
        /// </summary>
        public PositionsZeile(string position, string bezeichnung, string beschreibung, decimal menge, decimal einzelpreis, decimal gesamt, int seite, double x, double y, bool nummerAusPdf)
            : this(position, bezeichnung, beschreibung, menge, einzelpreis, gesamt, seite, x, y)
        {
            NummerAusPdf = nummerAusPdf;
        }

        /// <summary>
        /// The settable values are carried over by every copy made in KopieMit.
        /// </summary>
        public decimal? Steuersatz { get; set; }
        public decimal Zuschlag { get; set; }
        public bool BetragGelesen { get; set; }
        public decimal? RabattProzent { get; set; }
        public decimal? RabattBetrag { get; set; }
        public decimal? GedruckterPreis { get; set; }
        public string Position { get; }
        public string Bezeichnung { get; }
        public string Beschreibung { get; }
        public decimal Menge { get; }
        public decimal Einzelpreis { get; }
        public decimal Gesamt { get; }
        public int Seite { get; }
        public double X { get; }
        public double Y { get; }
        public bool NummerAusPdf { get; }
        public string Steuerkennzeichen { get; set; } = string.Empty;
        public decimal Preiseinheit { get; set; } = 1;
        public bool PreisGelesen { get; set; } = true;
        public string ArtikelNummer { get; set; } = string.Empty;
        public string Einheit { get; set; } = string.Empty;
        public string GedruckteNummer { get; set; } = string.Empty;
        public PositionsMerkmale.Werte Merkmale { get; set; }

        /// <summary>
        /// The With methods return a new instance and leave this one unchanged.
        /// </summary>
        public PositionsZeile MitBeschreibung(string beschreibung) => KopieMit(Position, Bezeichnung, beschreibung);

        public PositionsZeile MitBezeichnung(string bezeichnung) => KopieMit(Position, bezeichnung, Beschreibung);

        public PositionsZeile MitPosition(string position) => KopieMit(position, Bezeichnung, Beschreibung);

        /// <summary>Die Position neu nummeriert: Nummer und Bezeichnung ersetzt, die Nummer stammt nicht mehr aus dem PDF.</summary>
        public PositionsZeile Nummeriert(string position, string bezeichnung) =>
            KopieMit(position, bezeichnung, Beschreibung, nummerAusPdf: false);

        /// <summary>Die Position mit Rabatt: Der gedruckte Preis wird, wo vorhanden, zum Einzelpreis.</summary>
        public PositionsZeile MitRabatt(decimal prozent) =>
            new(Position, Bezeichnung, Beschreibung, Menge, GedruckterPreis ?? Einzelpreis, Gesamt, Seite, X, Y, NummerAusPdf)
            {
                Steuersatz = Steuersatz,
                Steuerkennzeichen = Steuerkennzeichen,
                Preiseinheit = Preiseinheit,
                Zuschlag = Zuschlag,
                PreisGelesen = true,
                BetragGelesen = BetragGelesen,
                ArtikelNummer = ArtikelNummer,
                Einheit = Einheit,
                RabattProzent = prozent,
                RabattBetrag = RabattBetrag,
                GedruckteNummer = GedruckteNummer,
                Merkmale = Merkmale,
            };

        /// <summary>
        /// A null nummerAusPdf keeps the current flag. Unlike MitRabatt, this copy keeps
        /// PreisGelesen and GedruckterPreis as they are.
        /// </summary>
        private PositionsZeile KopieMit(string position, string bezeichnung, string beschreibung, bool? nummerAusPdf = null) =>
            new(position, bezeichnung, beschreibung, Menge, Einzelpreis, Gesamt, Seite, X, Y, nummerAusPdf ?? NummerAusPdf)
            {
                Steuersatz = Steuersatz,
                Steuerkennzeichen = Steuerkennzeichen,
                Preiseinheit = Preiseinheit,
                Zuschlag = Zuschlag,
                PreisGelesen = PreisGelesen,
                BetragGelesen = BetragGelesen,
                ArtikelNummer = ArtikelNummer,
                Einheit = Einheit,
                RabattProzent = RabattProzent,
                RabattBetrag = RabattBetrag,
                GedruckterPreis = GedruckterPreis,
                GedruckteNummer = GedruckteNummer,
                Merkmale = Merkmale,
            };
    }
}
