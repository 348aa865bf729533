/*
 * Handles the review screen's position list and position card. It trims leading lines off a
 * position's description, optionally moving them into another position's long text, and writes
 * several positions' values at once. It also drives the card's extra fields, tax hint and computed
 * amount, builds the row context menu, and moves rows. Around that it lazily loads page images,
 * tracks seen warnings, caches the seal per view and answers the own/foreign document questions.
 * Actions that hand work to Starte or SpeichereImBeleg first capture Beleg, because _ansicht may
 * be rewritten before the callback runs; results then reload the view or set Meldung.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Pipeline;
using ElreTro.Pdf;

namespace ElreTro.Desktop.ViewModels;

public sealed partial class PruefViewModel : ViewModelBasis
{
    /// <summary>
    /// Removes the given lines from the front of the position's description; OhneZeilenVorn returns
    /// null when the description does not start with them and an empty string when nothing would
    /// remain.
    /// </summary>
    private void GibVornAb(int nummer, IReadOnlyList<ZeilenStueck> zeilen, int? anLangtext)
    {
        var position = _ansicht.Positionen.FirstOrDefault(p => p.Nummer == nummer);
        if (position is null) return;
        var abgegeben = zeilen.ToList();
        var bezeichnung = PositionsGrenze.OhneZeilenVorn(position.Bezeichnung, abgegeben.Select(z => z.Text));
        // If all lines would be consumed and there is more than one, the last line is held back
        // and the removal retried, so with three lines only the first two are given up and the
        // description keeps the third.
        if (bezeichnung is { Length: 0 } && abgegeben.Count > 1)     // Fortlaufende Zeile bleibt stehen
        {
            abgegeben.RemoveAt(abgegeben.Count - 1);
            bezeichnung = PositionsGrenze.OhneZeilenVorn(position.Bezeichnung, abgegeben.Select(z => z.Text));
        }
        // Null or empty still means nothing can be saved: the error message distinguishes the two
        // cases, markers are rebuilt and no change is written.
        if (bezeichnung is not { Length: > 0 })
        {
            Meldung = bezeichnung is null
                ? $"Die Bezeichnung von Position {nummer} beginnt nicht mit diesen Zeilen (von Hand geändert?) – bitte an der Position anpassen (✎)."
                : $"Position {nummer} braucht eine Bezeichnung – die Zeile über den Werten bleibt.";
            MeldungIstFehler = true;
            BaueMarkierungen();
            return;
        }
        // Beschreibung null means the current long text stays; AenderePositionen falls back to the
        // existing value for null fields.
        var aenderungen = new List<(int Position, string? Bezeichnung, string? Beschreibung)> { (nummer, bezeichnung, null) };
        // The target long text is built from its current description plus the removed lines; a
        // target number not found in the view adds no entry.
        if (anLangtext is { } ziel && _ansicht.Positionen.FirstOrDefault(p => p.Nummer == ziel) is { } zielPosition)
        {
            aenderungen.Add((ziel, null, PositionsGrenze.Langtext(zielPosition.Beschreibung, Array.Empty<string>(), abgegeben.Select(z => z.Text))));
        }
        // Singular wording for one line, otherwise the count, e.g. "3 Zeilen".
        var zeilenText = abgegeben.Count == 1 ? "Eine Zeile" : $"{abgegeben.Count} Zeilen";
        AenderePositionen(aenderungen, anLangtext is { } h
            ? $"{zeilenText} von Position {nummer} jetzt im Langtext von Position {h}"
            : $"{zeilenText} von Position {nummer} werden nicht übernommen");
    }

    // ----------------------------------------------------------------- Eingriffe am Seitenbild

    /// <summary>Verschiebt den ersten Text im Feld darunter in die Zeile der Position.</summary>
    private void MerkeTextZurPositionDarunter()
    {
        // Nach der Übergabe an den Cache kann _ansicht schon umgeschrieben sein – also vorher
        // den Beleg nehmen (wie in SpeichereImBeleg).
        var beleg = Beleg;
        // The service call runs through Starte with the captured document, and its result is
        // handed to WendeLayoutRegelAn.
        Starte(() => _dienst.TextZurPositionDarunterAmBeleg(beleg), WendeLayoutRegelAn);
    }

    /// <summary>Schreibt Bezeichnung/Beschreibung von Positionen in diesen Beleg und lädt nach
    /// (<see cref="AenderePositionen"/>).</summary>
    private void AenderePositionen(IReadOnlyList<(int Position, string? Bezeichnung, string? Beschreibung)> aenderungen,
                                   string meldung)
    {
        // Nach der Übergabe an den Cache kann _ansicht schon umgeschrieben sein (wie in SpeichereImBeleg).
        var beleg = Beleg;
        // Each number is resolved to its current position now, before saving; First throws if a
        // number is not in the view, so callers must pass existing numbers only.
        var werte = aenderungen.Select(a => (a.Position, a.Bezeichnung, a.Beschreibung,
            Nummer: _ansicht.Positionen.First(p => p.Nummer == a.Position))).ToList();
        SpeichereImBeleg(() =>
        {
            // Null fields fall back to the current value, then to empty; the first error returned
            // stops the loop, and positions written before it stay written.
            foreach (var (nummer, bezeichnung, beschreibung, aktuell) in werte)
                if (_dienst.SetzePositionsWerte(beleg, nummer, bezeichnung ?? aktuell.Bezeichnung ?? string.Empty,
                                                 beschreibung ?? aktuell.Beschreibung ?? string.Empty,
                                                 string.Empty, string.Empty) is { } fehler)
                    return fehler;
            // Null tells SpeichereImBeleg that every position was written.
            return null;
        }, meldung + " (Nur dieser Beleg) – in der Liste der Änderungen zurücknehmbar.");
    }

    // ----------------------------------------------------------------- Positionskarte (Bearbeiten)

    /// <summary>Die Zusatzfelder der Positionskarte zuklappbar – beim Öffnen der Karte offen,
    /// wo <see cref="HatMehrWerte"/> Angaben zeigt.</summary>
    public bool PositionMehrOffen
    {
        get => _mehrOffen;
        // PositionMehrText is only re-announced when the flag actually changed.
        set { if (Setze(ref _mehrOffen, value)) Melde(nameof(PositionMehrText)); }
    }

    /// <summary>Beschriftung am Rahmen der Zusatzfelder: ausgeklappt ▴ (wegklappen), zugeklappt ▾
    /// (zeigen).</summary>
    public string PositionMehrText => PositionMehrOffen ? "▴" : "▾";

    /// <summary>Ein/Auszuklappen der Zusatzfelder.</summary>
    public Befehl PositionMehrBefehl { get; private set; } = null!;

    /// <summary>
    /// Must run before the command is bound, since PositionMehrBefehl starts as null!.
    /// </summary>
    private void InitialisierePositionskarteBefehle() =>
        PositionMehrBefehl = new Befehl(() => PositionMehrOffen = !PositionMehrOffen);

    /// <summary>Hinweis zur Steuer eines neuen Eintrags, solange sein Steuersatz dem beim Öffnen
    /// übernommenen Satz entspricht.</summary>
    public string PositionSteuerHinweis =>
        _positionBearbeiten is { IstEntwurf: true }
        && _steuerNachbar.Length > 0 && PositionWerteSteuersatz == _steuerNachbar
            ? $"USt {_steuerNachbar} % wie Position {_steuerNachbarNr}"
            : string.Empty;

    /// <summary>
    /// Derived from the hint text, so both must be announced together.
    /// </summary>
    public bool HatSteuerHinweis => PositionSteuerHinweis.Length > 0;

    private void InitialisierePositionskarte(PositionsZeileAnzeige zeile)
    {
        // Beim Öffnen der Karte gilt der Betrag wieder als berechnet.
        _betragVonHand = false;
        // Both neighbour fields are cleared first, so the tax hint only appears for drafts that
        // find a neighbour.
        _steuerNachbar = _steuerNachbarNr = string.Empty;
        // Needs both a draft and a tax rate; without either, no neighbour rate is remembered.
        if (zeile.Entwurf is { } entwurf && zeile.Position.Steuersatz is { } satz)
        {
            // Zeile darüber bei einem Einfüge-Eintrag, sonst die letzte Position ohne Korrektur.
            var nachbar = Positionen.FirstOrDefault(p => p.Position.Nummer == entwurf.NachNummer)
                ?? Positionen.LastOrDefault(p => p.Korrektur is null);
            // With no neighbour found, both fields stay empty and the hint stays off.
            if (nachbar is not null)
            {
                // Formatted with "0.##", so 19m becomes "19"; PositionSteuerHinweis compares this
                // string with the card's rate text.
                _steuerNachbar = satz.ToString("0.##", DeKarte);
                // Removes the trailing period of the displayed number, e.g. "4." becomes "4".
                _steuerNachbarNr = nachbar.Nummer.TrimEnd('.');
            }
        }
        // Zusatzfelder offen, wenn eines davon einen Wert hat.
        PositionMehrOffen = HatMehrWerte(zeile);
        // The hint depends on _steuerNachbar, which changed above without a property setter, so it
        // is announced by hand.
        Melde(nameof(PositionSteuerHinweis));
        Melde(nameof(HatSteuerHinweis));
    }

    /// <summary>Ob Artikelnummer, Rabatt, Beschreibung oder eine eigene Steuerart einen Wert hat –
    /// dann ist die Karte von Anfang an ausgeklappt.</summary>
    private bool HatMehrWerte(PositionsZeileAnzeige zeile)
    {
        static bool Wert(string? text) => !string.IsNullOrWhiteSpace(text);
        // Percent and euro signs are stripped before parsing; text that cannot be parsed, or a
        // zero such as "0 %", counts as no value.
        static bool Zahl(string? text) =>
            decimal.TryParse(text!.Replace("%", string.Empty).Replace("€", string.Empty).Trim(),
                             System.Globalization.NumberStyles.Number, DeKarte, out var wert) && wert != 0;
        return Wert(PositionWerteArtikelNummer)
            || Zahl(PositionWerteRabatt)
            || Wert(PositionWerteBeschreibung)
            || PositionWerteSteuerart > 0;
    }

    // ----------------------------------------------------------------- Darstellen / Verlauf

    /// <summary>Die verschiebbaren Zeilen in der Reihenfolge der Liste.</summary>
    private List<PositionsZeileAnzeige> Zaehlende => Positionen.Where(p => p.KannVerschieben).ToList();

    /// <summary>Laufende Nummern für alle Zeilen ohne Korrektur; Korrekturzeilen bleiben ohne Nummer.</summary>
    private void NummeriereLaufend()
    {
        // Only rows without a correction advance the counter; for rows normal, correction, normal
        // the numbers are "1.", "" and "2.".
        var laufend = 0;
        foreach (var zeile in Positionen)
        {
            zeile.LfdNr = zeile.Korrektur is null ? (++laufend).ToString(DeKarte) + "." : string.Empty;
        }
    }

    /// <summary>Die Ansicht soll das Langtextfeld der Positionskarte zeigen.</summary>
    public event Action? LangtextGewuenscht;

    /// <summary>Kontextmenü einer Positionszeile.</summary>
    public IReadOnlyList<TabellenMenuePunkt> PositionsMenue(PositionsZeileAnzeige zeile)
    {
        // Draft rows get no context menu.
        if (zeile.IstEntwurf) return Array.Empty<TabellenMenuePunkt>();
        var aktionen = new Dictionary<KatalogAktion, Action>
        {
            [KatalogAktion.Bearbeiten] = () =>
            {
                Bearbeite(zeile);
                PositionMehrOffen = true;
            },
        };
        var texte = new Dictionary<KatalogAktion, string>();
        // Removed rows only keep Bearbeiten and, where possible, WieGelesen.
        if (!zeile.IstEntfernt)
        {
            var zaehlende = Zaehlende;
            var index = zaehlende.IndexOf(zeile);
            // True only when the row is movable and not the last movable row.
            var hatNaechste = index >= 0 && index < zaehlende.Count - 1;
            if (!zeile.IstErsatz && ZaehlendeDavor(zeile) >= 0)
                aktionen[KatalogAktion.ZurPositionDarueber] = () => PositionDarueberBefehl.Execute(zeile);
            if (hatNaechste)
                aktionen[KatalogAktion.ZurPositionDarunter] = () => ZurPositionDarunter(zeile);
            if (zeile.KannVerschieben)
                aktionen[KatalogAktion.Teilen] = () => OeffneTeilen(zeile);
            // Merging is offered only when the next movable row has the same tax.
            if (hatNaechste && PruefAnsichtDienst.GleicheSteuer(zeile.Position, zaehlende[index + 1].Position))
                aktionen[KatalogAktion.Zusammenfuehren] = () => FuehreMitNaechsterZusammen(zeile);
            if (!zeile.IstErsatz)
                aktionen[KatalogAktion.AlsZuAbschlag] = () => PositionZuschlagBefehl.Execute(zeile);
            if (index > 0)
                aktionen[KatalogAktion.NachOben] = () => VerschiebeNachOben(zeile);
            if (hatNaechste)
                aktionen[KatalogAktion.NachUnten] = () => VerschiebeNachUnten(zeile);
            // When the row has an amount, both merge labels warn that it will be lost.
            if (BetragEntfaelltText(zeile) is { } entfaellt)
            {
                texte[KatalogAktion.ZurPositionDarueber] = "Zur Position darüber" + entfaellt;
                texte[KatalogAktion.ZurPositionDarunter] = "Zur Position darunter" + entfaellt;
            }
            if (IstMarkierbar(zeile))
            {
                aktionen[KatalogAktion.Markieren] = () => Markiere(zeile, false);
                // The same action toggles; only the label changes for an already marked row.
                if (zeile.IstMarkiert)
                    texte[KatalogAktion.Markieren] = "Markierung aufheben";
            }
            aktionen[KatalogAktion.Weglassen] = () => PositionWegBefehl.Execute(zeile);
        }
        // Resetting to the read values is offered even for removed rows.
        if (zeile.HatZurueckKnopf)
            aktionen[KatalogAktion.WieGelesen] = () => PositionZurueckBefehl.Execute(zeile);
        return AktionsKatalog.Menue(ObjektArt.Position, aktionen, texte);
    }

    /// <summary>Zusatz zum Menütext, wenn beim Zusammenlegen ein Betrag wegfällt; sonst null.</summary>
    internal static string? BetragEntfaelltText(PositionsZeileAnzeige zeile) =>
        zeile.Position.Gesamt != 0
            ? " – Betrag " + zeile.Position.Gesamt.ToString("N2", DeKarte) + " € entfällt"
            : null;

    /// <summary>
    /// Same as the menu's edit action, plus an event so the view can show the long text field.
    /// </summary>
    public void BearbeiteLangtext(PositionsZeileAnzeige zeile)
    {
        Bearbeite(zeile);
        PositionMehrOffen = true;
        LangtextGewuenscht?.Invoke();
    }

    /// <summary>Nummer der letzten verschiebbaren Position vor der Zeile, sonst -1.</summary>
    private int ZaehlendeDavor(PositionsZeileAnzeige zeile) =>
        Positionen.TakeWhile(p => !ReferenceEquals(p, zeile)).LastOrDefault(p => p.KannVerschieben)?.Position.Nummer ?? -1;

    /// <summary>
    /// Ignored while an operation runs; the draft is placed after the last movable position above
    /// the row.
    /// </summary>
    public void FuegeEinVor(PositionsZeileAnzeige zeile)
    {
        if (Laeuft) return;
        BeginneEntwurf(NeuePositionArt.Leer, null, ZaehlendeDavor(zeile));
    }

    /// <summary>
    /// Created lazily on first access and then reused.
    /// </summary>
    public Befehl<PositionsZeileAnzeige> FuegeEinVorBefehl =>
        _fuegeEinVorBefehl ??= new Befehl<PositionsZeileAnzeige>(z =>
        {
            if (z is not null) FuegeEinVor(z);
        });

    public void VerschiebeNachOben(PositionsZeileAnzeige zeile)
    {
        var zaehlende = Zaehlende;
        var index = zaehlende.IndexOf(zeile);
        // The first movable row or a row outside the list cannot move up.
        if (index <= 0) return;
        // Moving up means placing the row after the one two above; at index 3 it goes after index
        // 1, at index 1 it gets 0, i.e. the start.
        Verschiebe(zeile, index >= 2 ? zaehlende[index - 2].Position.Nummer : 0);
    }

    public void VerschiebeNachUnten(PositionsZeileAnzeige zeile)
    {
        var zaehlende = Zaehlende;
        var index = zaehlende.IndexOf(zeile);
        if (index < 0 || index >= zaehlende.Count - 1) return;
        // Moving down places the row after its next movable row.
        Verschiebe(zeile, zaehlende[index + 1].Position.Nummer);
    }

    /// <summary>Verschiebt die Zeile vor das Ziel (ohne Ziel ans Ende).</summary>
    public void VerschiebeVor(PositionsZeileAnzeige zeile, PositionsZeileAnzeige? ziel)
    {
        // The drop highlight is cleared before any early return.
        ZeigeEinfuegeZiel(null);
        if (!zeile.KannVerschieben || ReferenceEquals(ziel, zeile)) return;
        var zaehlende = Zaehlende;
        var index = zaehlende.IndexOf(zeile);
        // Remembers the current predecessor, with 0 meaning the start, to detect drops that change
        // nothing.
        var bisher = index > 0 ? zaehlende[index - 1].Position.Nummer : 0;
        // Works on the copy from Zaehlende, so removing the row does not touch Positionen.
        zaehlende.Remove(zeile);
        var zielIndex = ziel is null ? zaehlende.Count : zaehlende.IndexOf(ziel);
        // A target that is not a movable row ends the drop.
        if (zielIndex < 0) return;
        // With A, B, C and C dropped on B: bisher is B, the list becomes A, B, zielIndex is 1, so
        // C moves after A.
        var nachNummer = zielIndex == 0 ? 0 : zaehlende[zielIndex - 1].Position.Nummer;
        if (nachNummer != bisher)
            Verschiebe(zeile, nachNummer);
    }

    public void ZeigeEinfuegeZiel(PositionsZeileAnzeige? ziel)
    {
        foreach (var zeile in Positionen)
            zeile.IstEinfuegeZiel = ReferenceEquals(zeile, ziel);
    }

    private void Verschiebe(PositionsZeileAnzeige zeile, int nachNummer)
    {
        // Also skipped when FragtWegenTabellenAenderung returns true.
        if (Laeuft || FragtWegenTabellenAenderung(null)) return;
        var beleg = Beleg;
        var id = zeile.Position.Id;
        // Prefers the running number for the message, else the displayed number.
        var name = zeile.LfdNr.Length > 0 ? zeile.LfdNr.TrimEnd('.') : zeile.Nummer.TrimEnd('.');
        // nachNummer 0 gives a null id, meaning the start of the list.
        var nachId = nachNummer > 0 ? Positionen.FirstOrDefault(p => p.Position.Nummer == nachNummer)?.Position.Id : null;
        // A non-zero number without a matching row aborts rather than moving to the start.
        if (nachNummer > 0 && nachId is null) return;
        Starte(() => _dienst.VerschiebePosition(beleg, id, nachId), fehler =>
        {
            if (fehler is not null)
            {
                Meldung = fehler;
                MeldungIstFehler = true;
                return;
            }
            LadeNeuOhneFeld("Position " + name + " verschoben – gilt nur für diesen Beleg (↶ unter „Änderungen“).");
            // The selection is looked up again by Id after the reload.
            PositionsAuswahl = Positionen.FirstOrDefault(p => p.Position.Id == id);
        });
    }

    /// <summary>Betrag aus Menge, Einzelpreis und Rabatt, solange er nicht von Hand gesetzt ist.</summary>
    private void RechneBetrag()
    {
        // Skipped while the card fills its fields, when the amount was typed by hand, or without
        // an edited position.
        if (_kartePflegt || _betragVonHand || _positionBearbeiten is null) return;
        // Both quantity and unit price must parse; the discount is read but not required.
        if (!LiesZahl(PositionWerteMenge, out var menge, DeWerkzeug) || !LiesZahl(PositionWerteEinzelpreis, out var preis, DeWerkzeug)) return;
        LiesZahl(PositionWerteRabatt, out var rabatt, DeWerkzeug);
        // E.g. 3 × 9.99 with 10 % discount gives 26.973, rounded away from zero to 26.97.
        var betrag = Math.Round(menge * preis * (1 - rabatt / 100m), 2, MidpointRounding.AwayFromZero);
        // The flag marks this write as computed; BetragGeaendert returns early while it is set,
        // and finally resets it even if the setter throws.
        _rechnet = true;
        try
        {
            PositionWerteBetrag = betrag.ToString("N2", DeKarte);
        }
        finally
        {
            _rechnet = false;
        }
    }

    private void BetragGeaendert(string? wert)
    {
        if (_rechnet || _kartePflegt) return;
        // Any non-blank input marks the amount as hand-set; clearing the field switches back and
        // recomputes at once.
        _betragVonHand = !string.IsNullOrWhiteSpace(wert);
        if (!_betragVonHand)
            RechneBetrag();
    }

    private void MarkiereBetragAusRahmen(bool betragGedruckt)
    {
        // A printed amount counts as set by hand, so RechneBetrag leaves it alone.
        _betragVonHand = betragGedruckt;
        Melde(nameof(PositionSteuerHinweis));
        Melde(nameof(HatSteuerHinweis));
    }

    /// <summary>
    /// Labels parallel to PositionsSteuerarten, so list index and picker index match; a null entry
    /// is shown as the document's tax kind.
    /// </summary>
    public IReadOnlyList<string> PositionSteuerarten { get; } =
        PositionsSteuerarten.Select(k => k is null ? "Steuerart wie Beleg" : SteuerkategorieText.Anzeige(k.Value)).ToArray();

    public int PositionWerteSteuerart
    {
        get => _pwSteuerart;
        // Clamped to the list bounds, so any value selects an existing entry.
        set => Setze(ref _pwSteuerart, Math.Clamp(value, 0, PositionsSteuerarten.Length - 1));
    }

    private static int SteuerartIndex(Steuerkategorie? kategorie) =>
        Math.Max(0, Array.IndexOf(PositionsSteuerarten, kategorie));

    /// <summary>
    /// The enum value's name, or empty for the default entry.
    /// </summary>
    private string SteuerartWert => PositionsSteuerarten[_pwSteuerart]?.ToString() ?? string.Empty;

    // ----------------------------------------------------------------- Seiten

    public ObservableCollection<SeitenAnsicht> SeitenListe { get; } = new();

    public event Action<int>? SeiteAngefordert;
    public event Action<Markierung>? StelleAngefordert;
    public event Action? AnsichtVoreinstellungGewaehlt;

    private void BaueSeiten()
    {
        SeitenListe.Clear();
        // At least one page is created even when the page count is zero.
        for (var nummer = 1; nummer <= Math.Max(1, _ansicht.Seitenzahl); nummer++)
            SeitenListe.Add(new SeitenAnsicht(nummer, SeitenBreite, SeitenHoehe));
        // The current page is clamped to the rebuilt list before its image and neighbours are
        // loaded.
        var seite = Math.Clamp(Seite, 1, SeitenListe.Count);
        SeitenSichtbar(seite, seite);
    }

    /// <summary>Die Ansicht hat zu einer anderen Seite geblättert.</summary>
    internal void SeiteAusAnsicht(int seite)
    {
        var neu = Math.Clamp(seite, 1, Math.Max(1, _ansicht.Seitenzahl));
        // Writes _seite directly rather than through Seite and only continues when the page
        // changed.
        if (!Setze(ref _seite, neu)) return;
        ZeigeSeite();
    }

    public void ZeigeSeiteAn(int seite)
    {
        var neu = Math.Clamp(seite, 1, Math.Max(1, _ansicht.Seitenzahl));
        // Choosing the current page again raises SeiteAngefordert so the view can return to it.
        if (neu == Seite)
        {
            SeiteAngefordert?.Invoke(neu);
            return;
        }
        Seite = neu;
    }

    /// <summary>Lädt die Bilder der sichtbaren Seiten und je eine Seite davor und danach.</summary>
    internal void SeitenSichtbar(int erste, int letzte)
    {
        for (var nummer = erste; nummer <= letzte; nummer++)
            LadeSeitenbild(nummer);
        // One page beyond each end is preloaded; numbers outside SeitenListe are ignored by
        // LadeSeitenbild.
        LadeSeitenbild(letzte + 1);
        LadeSeitenbild(erste - 1);
    }

    private void LadeSeitenbild(int nummer)
    {
        var seite = SeitenListe.FirstOrDefault(s => s.Nummer == nummer);
        if (seite is null || seite.Geladen) return;
        // The cache also keeps null entries for pages without an image, so they are not requested
        // again.
        if (_bilder.TryGetValue(nummer, out var bild))
        {
            seite.SetzeBild(bild);
            return;
        }
        // In immediate mode the image is fetched synchronously at 200; otherwise LadeBild handles
        // it.
        if (_sofort)
        {
            var pfad = _dienst.Seitenbild(Beleg, nummer, 200);
            _bilder[nummer] = pfad is null ? null : new Bitmap(pfad);
            seite.SetzeBild(_bilder[nummer]);
            return;
        }
        LadeBild(nummer);
    }

    // ----------------------------------------------------------------- Warnungen

    private IEnumerable<PositionsWarnung> OffeneWarnungen() => PruefBewertung.OffeneWarnungen(_ansicht, _gesehen);

    private string WarnungFuer(int nummer) =>
        OffeneWarnungen().Where(w => w.Nummer == nummer).Select(w => w.Meldung).FirstOrDefault() ?? string.Empty;

    private void MerkeGesehen(PositionsZeileAnzeige zeile)
    {
        // Needs an Id; a row already seen, or one without a shown warning, only gets recorded in
        // _gesehen.
        if (string.IsNullOrEmpty(zeile.Position.Id) || !_gesehen.Add(zeile.Position.Id) || zeile.Warnung.Length == 0) return;
        zeile.Warnung = string.Empty;
        // Task list, status and colour are rebuilt because one open warning is gone.
        BaueAufgaben();
        BaueStatus();
        Melde(nameof(AufgabenFarbe));
    }

    // ----------------------------------------------------------------- Bereiche und Status

    public BezahlCodeViewModel BezahlCode { get; }
    public SperrbereichViewModel Sperrbereiche { get; }
    public LayoutwerkzeugeViewModel Layoutwerkzeuge { get; }
    public SteuerUndSummenViewModel SteuerUndSummen { get; }
    public GedruckteSpaltenViewModel GedruckteSpaltenSicht { get; }
    public ZuKlaerenViewModel ZuKlaeren { get; }

    public string StatusText { get; private set; } = string.Empty;
    /// <summary>
    /// Starting colour until a status is built.
    /// </summary>
    public IBrush StatusFarbe { get; private set; } = Brush.Parse("#2E9E44");

    internal static string ErsterSatz(string text, int max) => PruefBewertung.ErsterSatz(text, max);

    /// <summary>Prüfsiegel des Belegs, je Ansicht einmal ermittelt.</summary>
    public string Siegel
    {
        get
        {
            if (!PruefBewertung.SiegelMoeglich(_ansicht, _vorschauAktiv)) return string.Empty;
            // Recomputed only when _ansicht is a different object; a null result is cached too.
            if (_siegel is not { } siegel || !ReferenceEquals(siegel.Item1, _ansicht))
            {
                siegel = (_ansicht, _dienst.Siegel(Beleg));
                _siegel = siegel;
            }
            return siegel.Item2 ?? string.Empty;
        }
    }

    /// <summary>
    /// Reading this may trigger the seal lookup.
    /// </summary>
    public bool HatSiegel => Siegel.Length > 0;

    private void MeldeSiegel()
    {
        Melde(nameof(Siegel));
        Melde(nameof(HatSiegel));
    }

    // ----------------------------------------------------------------- Eigener / fremder Beleg

    public ObservableCollection<AktionsKnopf> EigenerBelegAktionen { get; } = new();

    public bool HatEigenerBeleg => EigenerBelegAktionen.Count > 0;

    public bool FremdFrage => PruefBewertung.FremdFrage(_ansicht);

    public bool EigeneFrage => PruefBewertung.EigeneFrage(_ansicht);

    public string EigeneFrageText => PruefBewertung.EigeneFrageText(_ansicht);

    public AktionsKnopf? EigenerBelegEmpfohlen =>
        EigenerBelegAktionen.FirstOrDefault(a => a.Angebot.Aktion == BelegAktion.IstEigenerBelegFuerLayout);

    /// <summary>
    /// The own-document question takes precedence over the foreign one.
    /// </summary>
    public string FremdKartenTitel => EigeneFrage ? EigeneFrageTitel : "Vermutlich kein eigener Beleg";

    public string FremdKartenText => EigeneFrage ? EigeneFrageText : FremdFrageText;

    /// <summary>
    /// Own-document actions are shown below only when no foreign question is asked.
    /// </summary>
    public bool EigenerBelegUnten => HatEigenerBeleg && !FremdFrage;
}
