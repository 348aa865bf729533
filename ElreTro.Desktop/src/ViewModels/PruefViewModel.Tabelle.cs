/*
 * Drives the table pane of the review view model. Its state is the read table (_tabelle), the
 * editable draft (_entwurf) and the view (_ansicht), and from them it builds status, suggestion,
 * click-prompt and preview texts, lets the user set where the table ends, and provides the
 * column-strip geometry. OeffneTabelle runs the service read through Starte, and on success
 * ZeigeTabelle stores stand and draft, rebuilds the column rows and raises notifications via
 * MeldeTabelle. The edits shown here never change the draft in place: they build a copy with
 * `with` and pass it to ZeigeVorschau. The static helpers Abschnitte, Grenzen and VerschiebeGrenze
 * work purely on x intervals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElreTro.Betrieb;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels;

public sealed partial class PruefViewModel : ViewModelBasis
{
    /// <summary>Der Status der Positionen am Kopf des PDFs.</summary>
    public string TabellenStatusText
    {
        get
        {
            // Empty when there is no table or HatTabelle is false, so the status line disappears.
            if (_tabelle?.HatTabelle != true)
                return "";
            // Uses the reason stored in the view when it has one; otherwise the user gets a
            // generic instruction.
            if (KeinePositionGelesen)
                return "Keine Position gelesen – "
                    + (_ansicht.OhnePositionenGrund.Length > 0 ? _ansicht.OhnePositionenGrund
                        : "bitte die Spalten am Kopf festlegen oder eine Lesart wählen")
                    + ".";
            var warnungen = Tabellenbild?.Positionen.Count(p => p.HatWarnung) ?? 0;
            var de = CultureInfo.GetCultureInfo("de-DE");
            // Positions carrying a Korrektur are left out, and surcharges and discounts (Item2)
            // are added. Example: uncorrected positions 100.00 and 20.50 plus a discount of -10
            // give 110.50, shown as "110,50" in de-DE.
            var summe = Positionen.Where(p => p.Korrektur == null).Sum(p => p.Position.Gesamt)
                        + _ansicht.ZuUndAbschlaege.Sum(z => z.Item2);
            // Three outcomes: fully recognised, sum check passing but another condition of
            // TabellenStatusOk failing, or sum check failing.
            var text = TabellenStatusOk
                ? $"✓ Tabelle erkannt – {PositionenTitel}, Summe {summe.ToString("N2", de)} € passt zum {NettoBezug}"
                : SummenProbeOk
                    ? $"{PositionenTitel} gelesen, Summe {summe.ToString("N2", de)} €"
                    : $"✗ {PositionenTitel} gelesen – die Summe {summe.ToString("N2", de)} € passt nicht zum {NettoBezug}";
            // The warning count is appended in singular or plural form.
            if (warnungen > 0)
                text += warnungen == 1 ? " · 1 Position bitte prüfen (rot)" : $" · {warnungen} Positionen bitte prüfen (rot)";
            return text;
        }
    }

    /// <summary>
    /// Requires the sum check, a field keyed "Summen", no position flagged with a warning, and at
    /// least one position that is not a replacement.
    /// </summary>
    public bool TabellenStatusOk
        => SummenProbeOk
           && _ansicht.Felder.Any(f => f.Schluessel == "Summen")
           && Tabellenbild?.Positionen.Any(p => p.HatWarnung) != true
           && !KeinePositionGelesen;

    /// <summary>
    /// True when every position has Herkunft Ersatz, and also when the list is empty.
    /// </summary>
    private bool KeinePositionGelesen => !_ansicht.Positionen.Any(p => p.Herkunft != PositionsHerkunft.Ersatz);
    /// <summary>
    /// Green when fully OK, amber when only the sum check passes, otherwise Warnrot. The brush is
    /// parsed on each read.
    /// </summary>
    public Avalonia.Media.IBrush TabellenStatusFarbe => Avalonia.Media.Brush.Parse(
        TabellenStatusOk ? "#16A34A" : SummenProbeOk ? "#CA8A04" : Warnrot);

    /// <summary>Ein Vorschlag, Zeilen „Bezeichnung: Wert“ aus dem Langtext wegzulassen, liegt vor
    /// und ist nicht abgelehnt.</summary>
    public bool HatTabellenVorschlag
        => _tabelle != null && !_vorschlagAbgelehnt && Tabellenbild?.Vorschlag != null;

    public string TabellenVorschlagText
    {
        get
        {
            var v = Tabellenbild?.Vorschlag;
            if (v is null) return string.Empty;
            // Uses at most the first three lines and keeps each label up to its first colon. For
            // example, "Farbe: rot" and "Größe: L" become "Farbe:, Größe:".
            var beispiele = string.Join(", ", v.Zeilen.Take(3)
                .Select(z => z.Text.Split(':')[0].Trim() + ":"));
            return $"Bei Position {v.Position} stehen {v.Zeilen.Count} Zeilen „Bezeichnung: Wert“ im Langtext "
                   + $"({beispiele} …). " + "Solche Zeilen weglassen? (Gilt für diesen Beleg; fürs Layout unter „Fürs Layout merken“.)";
        }
    }

    /// <summary>
    /// Both are false when there is no table or no Tabellenbild, so neither toggle shows then.
    /// </summary>
    public bool TabellenLangtextAus => _tabelle != null && Tabellenbild is { LangtextAktiv: false };
    public bool TabellenLangtextAn => _tabelle != null && Tabellenbild is { LangtextAktiv: true };

    /// <summary>Ein Klick ins PDF wird für die Tabelle erwartet: beim Aufziehen eines Rahmens
    /// oder für eine gezeigte Spalte.</summary>
    public bool WartetAufTabellenKlick => _aufziehen || _gezeigteSpalte != null;

    /// <summary>
    /// Framing is offered when a table exists, the pay-code view is off, and either framing is
    /// already running or no draft exists yet.
    /// </summary>
    public bool TabelleAufziehenAktiv => _tabelle != null && !BezahlCode.BezahlCodeSicht
        && (_aufziehen || (_entwurf == null));
    public string TabellenKlickText
    {
        get
        {
            // Order of precedence: framing a single position, then the prompt for a shown column,
            // then the table-frame prompt, whose wording depends on whether the layout is new.
            if (TabelleAufziehenAktiv && _umrahmen)
                return "Jetzt im Beleg einen Rahmen um genau eine Position ziehen – alle ihre Zeilen mit Text und Betrag.";
            if (!TabelleAufziehenAktiv)
                return _gezeigteSpalte is null ? ""
                    : $"Jetzt im Beleg auf einen Wert der Spalte „{_gezeigteSpalte.Anzeige}“ klicken.";
            return TabelleNeuesLayout
                ? "Jetzt im Beleg einen Rahmen um die Positionstabelle ziehen: von der Zeile mit "
                    + "den Spaltennamen (oder der ersten Position) bis zur ersten Zeile darunter "
                    + "(z. B. „Summe“)."
                : "Jetzt im Beleg einen Rahmen von der Überschrift der Tabelle bis zur ersten "
                    + "Zeile darunter (z. B. „Summe“) ziehen.";
        }
    }

    /// <summary>
    /// When the status line already names positions, the preview text leaves out its own summary.
    /// </summary>
    private bool StatusNenntPositionen => TabellenStatusText.Length > 0 && !KeinePositionGelesen;
    /// <summary>
    /// Empty without a preview. Otherwise it is a header, the summary if needed, then one bullet
    /// each for the column hint, the table hints and the printed-column hint, in that order.
    /// </summary>
    public string TabellenVorschauText => !_vorschauAktiv ? ""
        : "Vorschau (noch nicht gespeichert)"
          + (StatusNenntPositionen ? "" : ": " + PositionsZusammenfassung(_ansicht))
          + string.Concat((_spaltenHinweis is null ? Array.Empty<string>() : [_spaltenHinweis])
                .Concat(_tabelle?.Hinweise ?? Array.Empty<string>())
                .Select(h => "\n• " + h))
          + (GedruckteSpaltenSicht.HatGedrucktHinweise ? "\n• " + GedruckteSpaltenSicht.GedrucktHinweise : "");

    /// <summary>
    /// Raises change notifications for every property the pane derives. It must run after any
    /// change to table, draft, column display or preview flags, or the bindings keep showing old
    /// values.
    /// </summary>
    private void MeldeTabelle()
    {
        Melde(nameof(TabelleGewaehlt));
        Melde(nameof(RechnungReiterAktiv));
        Melde(nameof(TabellenBeschreibung));
        Melde(nameof(TabellenStatusText));
        Melde(nameof(TabellenStatusOk));
        Melde(nameof(TabellenStatusFarbe));
        Melde(nameof(HatTabellenVorschlag));
        Melde(nameof(TabellenVorschlagText));
        Melde(nameof(TabellenLangtextAus));
        Melde(nameof(TabellenLangtextAn));
        Melde(nameof(WartetAufTabellenKlick));
        Melde(nameof(TabelleAufziehenAktiv));
        Melde(nameof(PositionUmrahmenSichtbar));
        Melde(nameof(TabellenKlickText));
        Melde(nameof(TabellenVorschauAktiv));
        BezahlCode.MeldeAlles();
        Melde(nameof(TabellenVorschauText));
        Melde(nameof(NichtsGewaehlt));
        Melde(nameof(BelegHinweis));
        Melde(nameof(TabelleGedruckt));
        Melde(nameof(HatSpaltenVorschlag));
        GedruckteSpaltenSicht.MeldeAlles();
        MeldeTabellenVorschlaege();
        Melde(nameof(TabelleNeuesLayout));
        MeldeLinsen();
        Melde(nameof(TabelleUebernehmenText));
        Melde(nameof(TabelleUebernehmenTipp));
        MeldeBereichsRegel();
        TabelleUebernehmenBefehl.MeldeAenderung();
        TabelleVerwerfenBefehl.MeldeAenderung();
        MeldeBearbeitung();
    }

    // ── Wo die Tabelle zu Ende ist ───────────

    /// <summary>Die Regel des sichtbaren Bereichs – der Entwurf vor dem erkannten Stand.</summary>
    private TabellenBereichsRegel? BereichsRegel
        => _entwurf?.Regel ?? _tabelle?.Regel;

    /// <summary>
    /// These lists feed selection lists, and their indices are cast directly to the enum values by
    /// the index properties below.
    /// </summary>
    public IReadOnlyList<string> TabellenEndeListe => TabellenEndeArten;
    public IReadOnlyList<string> TabellenFolgeseitenListe => TabellenFolgeseitenArten;

    /// <summary>Die Regler zeigen sich nur bei einer erkannten, schon angelernten Tabelle,
    /// zu der ein Entwurf vorliegt.</summary>
    public bool TabellenBereichSichtbar
        => _tabelle is { HatTabelle: true, Neu: false, Muster: false } && _entwurf != null;

    public int TabellenEndeIndex
    {
        // Without a rule the index reads as 0.
        get => (int)(BereichsRegel?.Ende ?? 0);
        set
        {
            // Out-of-range and unchanged values are ignored, so a binding that writes the same
            // value back creates no new preview.
            if (value < 0 || value >= TabellenEndeArten.Count || value == TabellenEndeIndex)
                return;
            var ende = (TabellenEndeArt)value;
            // Endet die Tabelle nach Zeilen, gilt die Zeilenzahl des Belegs als Vorgabe.
            var zeilen = ende == TabellenEndeArt.NachZeilen ? Math.Max(1, _tabelle?.Zeilen ?? 1) : (int?)null;
            AendereBereichsRegel(r => r with { Ende = ende, Zeilen = zeilen });
        }
    }

    /// <summary>Die Tabelle endet nach einer festen Zeilenzahl.</summary>
    public bool TabellenEndeNachZeilen => BereichsRegel?.Ende == TabellenEndeArt.NachZeilen;

    public string TabellenEndeZeilenText
    {
        // Empty text when there is no rule or no row count.
        get => BereichsRegel?.Zeilen?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        set
        {
            // Accepts whole numbers from 1 to 500 after trimming. Invalid input leaves the rule as
            // it is. A valid count also switches Ende to NachZeilen.
            if (!int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                || n is < 1 or > 500 || n == BereichsRegel?.Zeilen)
                return;
            AendereBereichsRegel(r => r with { Ende = TabellenEndeArt.NachZeilen, Zeilen = n });
        }
    }

    public int TabellenFolgeseitenIndex
    {
        get => (int)(BereichsRegel?.Folgeseiten ?? 0);
        set
        {
            // Same guard as TabellenEndeIndex: out-of-range or unchanged values do nothing.
            if (value < 0 || value >= TabellenFolgeseitenArten.Count || value == TabellenFolgeseitenIndex)
                return;
            AendereBereichsRegel(r => r with { Folgeseiten = (FolgeseitenArt)value });
        }
    }

    /// <summary>
    /// Does nothing without a draft. The change applies to the visible rule, falling back to
    /// TabellenBereichsRegel.Standard, and goes into a preview copy; the controls are notified
    /// afterwards.
    /// </summary>
    private void AendereBereichsRegel(Func<TabellenBereichsRegel, TabellenBereichsRegel> aenderung)
    {
        if (_entwurf == null)
            return;
        ZeigeVorschau(_entwurf with { Regel = aenderung(BereichsRegel ?? TabellenBereichsRegel.Standard) });
        MeldeBereichsRegel();
    }

    private void MeldeBereichsRegel()
    {
        Melde(nameof(TabellenBereichSichtbar));
        Melde(nameof(TabellenEndeIndex));
        Melde(nameof(TabellenEndeNachZeilen));
        Melde(nameof(TabellenEndeZeilenText));
        Melde(nameof(TabellenFolgeseitenIndex));
    }

    /// <summary>Öffnet die Tabelle des Belegs: der Dienst liest sie, danach zeigt der Reiter
    /// die Spalten und springt auf die Seite der Tabelle.</summary>
    private void OeffneTabelle(Action? danach = null)
    {
        // Beleg is read into a local here, so the background read uses the document that was
        // current when this method was called.
        var beleg = Beleg;
        Starte(() => _dienst.Tabelle(beleg), stand =>
        {
            // On error only the message is set, and the previously shown table state stays as it
            // was.
            if (stand.Fehler != null)
            {
                Meldung = stand.Fehler;
                MeldungIstFehler = true;
                return;
            }
            // Switches to the first tab and clears both selections before the new table is shown.
            Reiter = 0;
            Auswahl = null;
            PositionsAuswahl = null;
            ZeigeTabelle(stand, EntwurfAus(stand));
            // When a table was found, the first region of Bereich gives its page, and the viewer
            // jumps there only if it is on another page.
            if (stand.HatTabelle
                && stand.Bereich[0].Seite != Seite)
                Seite = stand.Bereich[0].Seite;
            // Runs after ZeigeTabelle, so TabellenStatusOk already reflects the new stand; printed
            // columns are offered only when a suggestion exists and the status is not OK.
            if (stand.Vorschlag != null && !TabellenStatusOk)
                ZeigeGedruckteSpalten();
            // The callback runs only on success.
            danach?.Invoke();
        });
    }

    internal static TabellenEntwurf? EntwurfAus(TabellenStand stand) => TabellenEntwurf.Aus(stand);

    /// <summary>
    /// Passing null closes the table. Besides clearing stand and draft, this also drops framing,
    /// column display, preview flags, history and pending layout changes.
    /// </summary>
    private void ZeigeTabelle(TabellenStand? stand, TabellenEntwurf? entwurf)
    {
        _tabelle = stand;
        _entwurf = entwurf;
        _gezeigterEntwurf = entwurf;
        // Drag coordinates are reset on every call, opening or closing.
        _ziehY = _ziehX = null;
        if (stand == null)
        {
            BezahlCode.VergissEntwurf();
            _aktiverGriff = null;
            _hervorgehobeneSpalte = null;
            _aufziehen = _umrahmen = false;
            _musterRahmen = null;
            _gezeigteSpalte = null;
            _vorschauAktiv = false;
            _vorschauAngeboten = false;
            _verlauf.Clear();
            Layoutwerkzeuge.VerwerfVorgemerktes();
            MeldeSiegel();
        }
        TabellenSpalten.Clear();
        // Rows are rebuilt from the stand's columns; a draft column without a stand column gets no
        // row.
        foreach (var s in stand?.Spalten ?? [])
        {
            // The "Pos" column is hidden unless the draft contains it.
            if (s.Name == "Pos" && entwurf?.Spalten?.Any(g => g.Name == s.Name) != true) continue;
            // Choosing a meaning, merging and choosing a tax rate are offered only for columns
            // that have a title and are part of the draft.
            var bedeutung = s.Titel != null && entwurf?.Spalten?.Any(g => g.Name == s.Name) == true;
            TabellenSpalten.Add(new SpaltenZeile(
                s, SpaltenFarbe(s.Name), entwurf?.Spalten?.Any(g => g.Name == s.Name) == true,
                ZeigeSpalteAn, EntferneSpalte,
                bedeutung ? WaehleBedeutung : null,
                // Zusammenlegen gilt für jede Spalte außer der letzten.
                bedeutung && s != stand!.Spalten[^1] ? FuehreMitRechterZusammen : null,
                bedeutung ? WaehleSteuersatz : null));
        }
        // Markers are loaded after the rows are built, then everything is notified and the
        // markings redrawn.
        Layoutwerkzeuge.LadeKennzeichen();
        MeldeTabelle();
        BaueMarkierungen();
    }

    private void SchliesseTabelle()
    {
        if (_tabelle == null) return;
        // During a preview, closing goes through VerwirfVorschau instead of clearing directly.
        if (_vorschauAktiv) VerwirfVorschau(true);
        else ZeigeTabelle(null, null);
    }

    private void ZeigeSpalteAn(SpaltenZeile spalte)
    {
        // Works as a toggle: showing the same column again hides it. At most one column is shown
        // at a time.
        _gezeigteSpalte = ReferenceEquals(spalte, _gezeigteSpalte) ? null : spalte;
        foreach (var s in TabellenSpalten)
            s.WirdGezeigt = ReferenceEquals(s, _gezeigteSpalte);
        MeldeTabelle();
    }

    /// <summary>Klick im PDF: ist eine Spalte gezeigt, wird der angeklickte Wert ihr zugeordnet.</summary>
    private bool TabellenKlickImPdf(double x, double y)
    {
        // The return value says whether the click belongs to the table pane. It is true whenever a
        // table exists, even if nothing gets assigned.
        if (_tabelle == null)
            return false;
        if (_gezeigteSpalte is { } spalte && _entwurf != null)
        {
            // The column display is cleared first, so the next click is not assigned to the same
            // column again.
            ZeigeSpalteAn(null);
            ZeigeVorschau(_entwurf with { Klick = (spalte.Spalte.Name, Seite, x, y) });
        }
        return true;
    }

    private void EntferneSpalte(SpaltenZeile zeile)
    {
        if (_entwurf?.Spalten == null) return;
        // Any pending column hint is dropped along with the column.
        _spaltenHinweis = null;
        ZeigeVorschau(_entwurf with
        {
            Spalten = _entwurf.Spalten.Where(s => s.Name != zeile.Spalte.Name).ToList()
        });
    }

    /// <summary>Die Spaltenstreifen des gezogenen Bereichs: jede gewählte Spalte mit ihrem
    /// Intervall, die freien Streifen dazwischen und daneben unbenannt. Freie Streifen, die
    /// schmaler als 8 sind oder keinen Wert enthalten, entfallen.</summary>
    internal static List<SpaltenAbschnitt> Abschnitte(
        IReadOnlyList<SpaltenGrenze> spalten, double links, double rechts,
        IReadOnlyList<(double Von, double Bis)>? werte = null)
    {
        // A free strip counts as empty when it is narrower than 8, or when values are given and
        // none has its midpoint strictly inside it. The `&&` binds tighter than `||`.
        bool Leer(double von, double bis)
            => bis - von < 8 || werte != null
                && !werte.Any(w => (w.Von + w.Bis) / 2 > von && (w.Von + w.Bis) / 2 < bis);
        List<SpaltenAbschnitt> abschnitte = [];
        var sortiert = spalten.OrderBy(s => s.Von).ToList();
        // Starts at the leftmost of the range edge and the first column, so a column reaching past
        // the left edge leaves no gap before it.
        var vorher = sortiert.Count > 0 ? Math.Min(links, sortiert[0].Von) : links;
        foreach (var s in sortiert)
        {
            if (!Leer(vorher, s.Von))
                abschnitte.Add(new SpaltenAbschnitt(vorher, s.Von, null));
            // A named strip starts no earlier than the previous strip ends. Example: A 10–50, B
            // 40–80, range 10–100, no values gives A 10–50, B 50–80 and a free strip 80–100, while
            // the gap 50→40 counts as empty.
            abschnitte.Add(new SpaltenAbschnitt(Math.Max(s.Von, abschnitte.Count > 0 ? abschnitte[^1].Bis : s.Von), s.Bis, s.Name));
            vorher = s.Bis;
        }
        if (!Leer(vorher, rechts))
            abschnitte.Add(new SpaltenAbschnitt(vorher, rechts, null));
        return abschnitte;
    }

    /// <summary>Die Grenzlinien: die Mitten zwischen benachbarten Spaltenstreifen.</summary>
    internal static List<double> Grenzen(IReadOnlyList<SpaltenAbschnitt> abschnitte)
        => Enumerable.Range(0, Math.Max(0, abschnitte.Count - 1))
            .Select(i => (abschnitte[i].Bis + abschnitte[i + 1].Von) / 2).ToList();

    internal static List<SpaltenGrenze> VerschiebeGrenze(
        IReadOnlyList<SpaltenGrenze> spalten, double links, double rechts, int index, double x,
        IReadOnlyList<(double Von, double Bis)>? werte = null)
    {
        var abschnitte = Abschnitte(spalten, links, rechts, werte);
        // The index counts borders as Grenzen does. Out-of-range indices return an unchanged copy.
        if (index < 0 || index >= abschnitte.Count - 1)
            return spalten.ToList();
        var linker = abschnitte[index];
        var rechter = abschnitte[index + 1];
        // Keeps each neighbour at least 4 wide. Example: between 10–50 and 50–80, dragging to x=79
        // stops at 76.
        x = Math.Clamp(x, linker.Von + 4, rechter.Bis - 4);
        // Only named neighbours change, matched by name, so every column with that name is
        // updated. A free strip next to the border is simply recomputed on the next call.
        return spalten.Select(s =>
            s.Name == linker.Name && linker.Name != null ? s with { Bis = x }
            : s.Name == rechter.Name && rechter.Name != null ? s with { Von = x } : s)
            .ToList();
    }
}
