/*
 * Holds the shared building blocks of the checking view model: fixed choice lists, legend brushes,
 * column colours and German number cultures, plus small helpers for paging, moving between
 * documents, hit-testing markers on the sheet and reading amounts. Most instance methods are
 * one-line actions paired with a matching Kann…/bool guard that blocks them while work runs
 * (Laeuft) or at a boundary. The nested Koordinator forwards reads and writes to the owning view
 * model's private state, so an IPruefKoordinator can page, redraw and report messages without
 * touching that state directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;
using Avalonia.Media;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels;

/// <summary>Prüfen: Felder links und das Blatt mit den farbigen Markierungen rechts.</summary>
public sealed partial class PruefViewModel : ViewModelBasis
{
    /// <summary>Wie lange die Anzeige „Alles im Blick“ zu sehen bleibt, bevor sie ausblendet.</summary>
    public static TimeSpan ErfolgDauer { get; set; } = TimeSpan.FromSeconds(6);

    /// <summary>Anweisung unter der Legende: nur sichtbar, wenn sie gerade gilt.</summary>
    public static readonly IValueConverter IstAnweisung = new FuncValueConverter<string, bool>(
        t => !string.IsNullOrEmpty(t) &&
             t != "Grün: steht so im Beleg · Gelb: bitte ansehen · Rot: fehlt oder geht nicht auf · Grau (rechts, ohne Rahmen): aus Kunden, Firma oder berechnet – Klick auf eine Markierung wählt den Wert aus und zeigt ihn rechts · Mausrad: blättern · Strg + Mausrad: zoomen" &&
             t != "Layout bearbeiten – oben links umschalten: „Spalten“ = farbigen Balken über einer Spalte anklicken (Bedeutung wählen), ▼ bzw. gestrichelte Grenze ziehen, „Anfang“/„Ende“ ziehen oder anklicken · „Positionen“ = Griffe oben/unten an einer Klammer ziehen (wo eine Position beginnt bzw. endet), Rahmen um eine Position = Muster für alle, Klick auf eine Zeile = mehr. Rechts stehen sofort die gelesenen Positionen.");
    /// <summary>Die vorgeschlagenen Arten, wo die Tabelle endet.</summary>
    public static IReadOnlyList<string> TabellenEndeArten { get; } = new[]
    {
        "an der Zeile darunter (z. B. „Summe“)", "am Seitenende", "nach einer Zahl Zeilen",
    };
    /// <summary>
    /// Choices for how the table carries on over later pages, with automatic detection as the first
    /// entry.
    /// </summary>
    public static IReadOnlyList<string> TabellenFolgeseitenArten { get; } = new[]
    {
        "automatisch erkennen", "Kopf wiederholt sich", "Kopf nur auf Seite 1", "Tabelle endet auf der ersten Seite",
    };
    /// <summary>Die Farben in der Legende, dieselben wie auf dem Blatt.</summary>
    public static IBrush LegendeGruenFarbe { get; } = Brush.Parse("#2E9E44");
    public static IBrush LegendeGelbFarbe { get; } = Brush.Parse(Gelb);
    public static IBrush LegendeRotFarbe { get; } = Brush.Parse(Rot);
    public static IBrush LegendeGrauFarbe { get; } = Brush.Parse(Grau);

    private static readonly CultureInfo DeAktion = CultureInfo.GetCultureInfo("de-DE");

    private static readonly PositionsTeilung[] TeilungsArten =
        { PositionsTeilung.NachMenge, PositionsTeilung.NachBetrag, PositionsTeilung.AbLangtextzeile };

    /// <summary>
    /// Listing "\r\n" ahead of "\n" makes a string.Split on this array treat a Windows line end as
    /// one break instead of leaving a stray "\r".
    /// </summary>
    private static readonly string[] Umbrueche = { "\r\n", "\n" };

    private static readonly CultureInfo DeKarte = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// The leading null lets the choice list hold no tax category at all next to the concrete
    /// categories.
    /// </summary>
    private static readonly Steuerkategorie?[] PositionsSteuerarten =
    {
        null, Steuerkategorie.Standard, Steuerkategorie.Kleinunternehmer, Steuerkategorie.Steuerfrei,
        Steuerkategorie.ReverseCharge, Steuerkategorie.InnergemeinschaftlicheLieferung, Steuerkategorie.Ausfuhr,
    };

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Maps each column meaning to the hex colour of its bar over the table columns.
    /// </summary>
    private static readonly Dictionary<string, string> SpaltenFarben = new()
    {
        ["Pos"] = "#64748B",
        ["Bezeichnung"] = "#0EA5E9",
        ["Menge"] = "#10B981",
        ["Einzelpreis"] = "#F59E0B",
        ["Gesamt"] = "#EC4899",
        ["Artikelnummer"] = "#8B5CF6",
        ["Langtext"] = "#0284C7",
        ["Einheit"] = "#14B8A6",
        ["RabattProzent"] = "#F97316",
        ["RabattBetrag"] = "#EA580C",
        ["UstSatz"] = "#A16207",
    };

    internal static readonly CultureInfo DeWerkzeug = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Field keys of the cells that make up one position row.
    /// </summary>
    internal static readonly string[] PositionsZellen =
    {
        "PositionBezeichnung", "PositionMenge", "PositionEinheit", "PositionEinzelpreis", "PositionBetrag", "PositionSteuersatz",
    };

    private void NaechsteSeite() => Seite++;
    /// <summary>
    /// Pages run from 1 to _ansicht.Seitenzahl; NaechsteSeite and VorigeSeite change Seite without
    /// bounds, so they depend on these guards.
    /// </summary>
    private bool KannNaechsteSeite() => Seite < _ansicht.Seitenzahl;

    private void VorigeSeite() => Seite--;
    private bool KannVorigeSeite() => Seite > 1;

    private void BestaetigungSchliessen() => OffeneBestaetigung = null;

    /// <summary>
    /// The close callback goes through MitOffenerArbeit rather than straight to Geschlossen; with
    /// no subscriber the ?.Invoke does nothing.
    /// </summary>
    private void Schliessen() => MitOffenerArbeit(() => Geschlossen?.Invoke());
    private bool NichtBeschaeftigt() => !Laeuft;

    /// <summary>
    /// Stops any showing in progress, then restores the input to the selected field's stored value,
    /// or to empty when nothing is selected.
    /// </summary>
    private void FeldWertZuruecksetzen()
    {
        BeendeZeigen();
        FeldWertEingabe = Auswahl?.Feld.Wert ?? string.Empty;
    }

    private bool AuswahlIstGezeigt() => AuswahlGezeigt;
    private bool KannGibtEsNichtWaehlen() => KannGibtEsNicht;

    /// <summary>
    /// Passes KeinePosition for the row to PositionsAktion.
    /// </summary>
    private void ZuKeinerPosition(PositionsZeileAnzeige z) => PositionsAktion(
        PositionsKorrekturAktion.KeinePosition, z);
    private void PositionVerwerfen(PositionsZeileAnzeige z) => PositionsAktion(
        PositionsKorrekturAktion.KeinePosition, z);
    private void PositionAusnehmen(PositionsZeileAnzeige z) => PositionsAktion(
        PositionsKorrekturAktion.KeinePosition, z);

    private bool PositionWirdBearbeitet() => _positionBearbeiten != null;

    private void PositionBearbeitenAbbrechen()
    {
        // A draft position that was never saved is deselected before its edited values are
        // discarded.
        if (PositionsAuswahl?.IstEntwurf == true) PositionsAuswahl = null;
        PositionWerteAbbrechen();
    }

    private bool FeldBearbeitbar() => FeldBearbeitenSichtbar;
    /// <summary>
    /// Saving needs both an idle state and at least one recorded change.
    /// </summary>
    private bool AenderungenSpeicherbar() => !Laeuft && Aenderungen.Count > 0;

    private void ZumVorigenBeleg()
    {
        // Nachbar(-1) returns null at the first document, in which case nothing happens.
        var n = Nachbar(-1);
        if (n != null) WechsleZu(n);
    }
    private bool KannZumVorigenBeleg() => !Laeuft && Nachbar(-1) != null;

    private void ZumNaechstenBeleg()
    {
        var n = Nachbar(1);
        if (n != null) WechsleZu(n);
    }
    private bool KannZumNaechstenBeleg() => !Laeuft && Nachbar(1) != null;

    /// <summary>
    /// Hit test with a 1-unit margin on every side; e.g. X=100, Breite=50 accepts x from 99 to 151
    /// on the same page.
    /// </summary>
    internal static bool TrifftMarkierungGenau(Markierung st, int seite, double x, double y) =>
        st.Seite == seite && x >= st.X - 1 && x <= st.X + st.Breite + 1 && y >= st.Y - 1 && y <= st.Y + st.Hoehe + 1;

    /// <summary>
    /// Same test as above with a looser 2-unit margin, so X=100, Breite=50 accepts x from 98 to
    /// 152.
    /// </summary>
    internal static bool TrifftMarkierung(Markierung st, int seite, double x, double y) =>
        st.Seite == seite && x >= st.X - 2 && x <= st.X + st.Breite + 2 && y >= st.Y - 2 && y <= st.Y + st.Hoehe + 2;

    /// <summary>
    /// Strips percent and euro signs, trims, then parses with the given culture using
    /// NumberStyles.Number (sign, thousands and decimal separators).
    /// </summary>
    private static bool LiesZahl(string text, out decimal wert, CultureInfo de) =>
        decimal.TryParse(text.Replace("%", string.Empty).Replace("€", string.Empty).Trim(), NumberStyles.Number, de, out wert);

    /// <summary>
    /// With de-DE, "1.234,56 €" becomes 1234.56; the dot is read as a thousands separator, not a
    /// decimal point.
    /// </summary>
    internal static bool LiesBetrag(string text, out decimal wert) =>
        decimal.TryParse(text.Replace("%", string.Empty).Replace("€", string.Empty).Trim(), NumberStyles.Number, DeKarte, out wert);

    /// <summary>
    /// Requires Unten &lt;= y &lt;= Oben with no vertical slack, but allows 4 units left and right
    /// of the line piece.
    /// </summary>
    internal static bool TrifftZeilenStueck(ZeilenStueck z, int seite, double x, double y) =>
        z.Seite == seite && y >= z.Unten && y <= z.Oben && x >= z.Links - 4 && x <= z.Rechts + 4;

    /// <summary>
    /// Returns the point on segment b→a lying radius away from b, capped at half the segment; e.g.
    /// a=(10,0), b=(0,0), radius 3 gives (3,0), radius 8 gives (5,0). The 1e-6 floor avoids
    /// division by zero when a and b coincide, yielding b.
    /// </summary>
    private static (double X, double Y) Eckpunkt((double X, double Y) a, (double X, double Y) b, double radius)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        var laenge = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1e-6);
        var weg = Math.Min(radius, laenge / 2);
        return (b.X + dx / laenge * weg, b.Y + dy / laenge * weg);
    }

    private UebergangeneZeileAnzeige ZuUebergangenerAnzeige(UebergangeneZeile z) => new(z, this);

    private bool FehltInPositionsliste(UebergangeneZeileAnzeige u) => !Positionsliste.Contains(u);

    private FehlendeZeileAnzeige ZuFehlenderAnzeige(FehlendeZeile f) => new(f, Layoutwerkzeuge, HatLesarten);

    /// <summary>
    /// Keeps only digit characters, e.g. "DE 12-34" gives "1234"; char.IsDigit also accepts
    /// non-Latin Unicode digits.
    /// </summary>
    internal static string NurZiffern(string text) => new(text.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Same 2-unit margin test as TrifftMarkierung.
    /// </summary>
    internal static bool TrifftStelle(Markierung st, int seite, double x, double y) =>
        st.Seite == seite && x >= st.X - 2 && x <= st.X + st.Breite + 2 && y >= st.Y - 2 && y <= st.Y + st.Hoehe + 2;

    private sealed record GemerkteStelle(AblageEintrag Eintrag, (string, int)? Stand, int? VersionNachher);

    private sealed record SchrittErgebnis(string Fehler, string Konflikt, PruefAnsicht Ansicht, TabellenStand Stand);
    /// <summary>Der angehaltene Erstellvorgang und was er richtig gemacht hatte, bis er anhielt.</summary>
    private sealed record ErstellHalt(NacharbeitErgebnis Ergebnis, IReadOnlyList<string> Geaendert, bool Ausweg);

    private sealed partial class Koordinator : IPruefKoordinator
    {
        private readonly PruefViewModel _vm;
        public Koordinator(PruefViewModel vm) => _vm = vm;

        public WartenderBeleg Beleg => _vm.Beleg;
        public PruefAnsicht Ansicht => _vm._ansicht;
        public int Seite { get => _vm.Seite; set => _vm.Seite = value; }
        public double SeitenHoehe => _vm.SeitenHoehe;
        public bool LayoutBearbeiten => _vm.TabelleGewaehlt;
        /// <summary>
        /// True only when a table exists and is not flagged Neu.
        /// </summary>
        public bool BestehendesLayout => _vm._tabelle is { Neu: false };
        public TabellenGriff? AktiverGriff
        {
            get => _vm._aktiverGriff;
            set
            {
                // Skipping equal values avoids a needless change notice for BelegHinweis.
                if (Equals(_vm._aktiverGriff, value)) return;
                _vm._aktiverGriff = value;
                _vm.Melde(nameof(PruefViewModel.BelegHinweis));
            }
        }
        public void Starte<T>(Func<T> arbeit, Action<T> danach) => _vm.Starte(arbeit, danach);
        /// <summary>
        /// Passes null to the view model's check.
        /// </summary>
        public bool FragtWegenTabellenAenderung() => _vm.FragtWegenTabellenAenderung(null);
        public void LadeNeu(string meldung) => _vm.LadeNeuOhneFeld(meldung);
        public void ZeigeMeldung(string text, bool fehler)
        {
            // Message text and error flag are set together so the shown message and its styling
            // agree.
            _vm.Meldung = text;
            _vm.MeldungIstFehler = fehler;
        }
        public void LeereMeldung() => _vm.Meldung = string.Empty;
        public void MerkeLayoutAenderung(VorlagenAenderung aenderung) => _vm.MerkeLayoutAenderung(aenderung, null);
        public void Protokolliere(string text) => _vm.Protokolliere(text, false);
        public void WendeLayoutRegelAn(VorlagenAenderung aenderung) => _vm.WendeLayoutRegelAn(aenderung);
        public void ZeichneNeu() => _vm.BaueMarkierungen();
        /// <summary>
        /// Drag and frame state and the active handle are cleared first, so the redraw at the end
        /// never shows a stale handle from the previous view; Seite is only assigned when it
        /// differs.
        /// </summary>
        public void SichtGewechselt(int seite)
        {
            _vm._aufziehen = false;
            _vm._umrahmen = false;
            _vm._aktiverGriff = null;
            if (_vm.Seite != seite) _vm.Seite = seite;
            _vm.MeldeTabelle();
            _vm.BaueMarkierungen();
        }
        public void BeendeAndereRahmen()
        {
            // Cancels any open position frame and returns to the first tab (Reiter 0).
            _vm.PositionRahmenAbbrechen();
            _vm.Reiter = 0;
        }
        public void MeldeAbhaengige()
        {
            // Raises change notices for three derived properties that depend on layout state.
            _vm.Melde(nameof(PruefViewModel.BelegHinweis));
            _vm.Melde(nameof(PruefViewModel.RahmenModus));
            _vm.Melde(nameof(PruefViewModel.TabellenKarteSichtbar));
        }
        public void MeldeBearbeitung() => _vm.MeldeBearbeitung();
        public bool Laeuft => _vm.Laeuft;
        public bool Laedt => _vm.Laedt;
        public bool Sofort => _vm._sofort;
        public bool VorschauAktiv => _vm._vorschauAktiv;
        public bool IstLayoutModus => _vm.IstLayoutModus;
        public bool HatFelder => _vm.HatFelder;
        public bool FeldOffen => _vm.FeldOffen;
        public string? AuswahlSchluessel => _vm.Auswahl?.Feld.Schluessel;
        public string AuswahlWert => _vm.Auswahl?.Feld.Wert ?? string.Empty;
        /// <summary>
        /// 1-based rank of the selected field among fields sharing its key; e.g. the second of
        /// three fields keyed alike gives 2. No selection gives 0, and so does a selection missing
        /// from Felder, since IndexOf returns -1.
        /// </summary>
        public int AuswahlNummer
        {
            get
            {
                var feld = _vm.Auswahl;
                if (feld == null) return 0;
                return _vm.Felder.Where(f => f.Feld.Schluessel == feld.Feld.Schluessel).ToList().IndexOf(feld) + 1;
            }
        }
    }
}
