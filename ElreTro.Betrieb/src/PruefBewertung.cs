/*
 * Derives what is still open in a document review from a PruefAnsicht and a PruefLage, and turns
 * it into points, an ordered list of questions for the info box, and a status line with a traffic
 * light. The constructor runs three builders in a fixed order. BauePunkte groups non-green fields
 * and position findings into OffenerPunkt entries and collects the fields that only follow from
 * the sums. BaueZuKlaeren converts those points, plus foreign-document, comparison, input, table,
 * header and payment-code questions, into numbered KlaerPunkt entries. BaueStatus reads both
 * results to choose one status text. The static helpers classify fields and halts and are also
 * used by the instance members and the UI, and the constants keep the wording in one place.
 */
using System.Globalization;
using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Aus der Prüfansicht abgeleitete Bewertung, was offen ist – für die eine
/// Entscheidungsfläche des Infofensters.
///
/// Der Wortlaut steht an einer Stelle; Hauptknopf und Karten verwenden genau
/// diese Wörter. Reine Ableitung, UI-neutral.
/// </summary>
public sealed class PruefBewertung
{
    // Wortlaut, wenn nur Positionen offen sind.
    public const string PositionenBittePruefenText = "Positionen bitte prüfen";

    /// <summary>
    /// Status wording for a failed sum check; BaueStatus uses the same sentence after the prefix
    /// "Neues Layout · ".
    /// </summary>
    public const string SummenproblemText =
        "Positionen und Summe passen nicht zusammen – bitte unter „Layout bearbeiten“ prüfen";

    /// <summary>
    /// Status text for HaltArt.Programmfehler, shown with a red light.
    /// </summary>
    public const string ProgrammfehlerText = "Technischer Fehler – Ursache beheben, dann erneut erstellen";

    /// <summary>
    /// Status text when LayoutNichtLesbar holds outside layout mode, shown with a yellow light.
    /// </summary>
    public const string NichtLesbarText =
        "Layout nicht lesbar · bitte im Beleg einen Rahmen um die Positionstabelle ziehen";

    /// <summary>
    /// Question text of the OhneTabelle point, used when an unreplaced substitute position exists
    /// and the layout has no table.
    /// </summary>
    public const string OhneTabelleFrage = "Keine Positionstabelle gefunden – hat dieser Beleg eine Positionstabelle?";

    /// <summary>
    /// Text of the red KeinePositionen point, raised when no positions exist but a Vorlage is set.
    /// </summary>
    public const string KeinePositionenText =
        "Keine Positionen gelesen – bitte unter „Layout bearbeiten“ einen Rahmen um die Tabelle ziehen.";

    // Hauptknopf ohne lesbaren Text: ein Klick liest den Beleg neu.
    public const string NichtsGelesenKnopfText = "Nichts gelesen – ein Klick liest den Beleg neu";

    // Kein lesbarer PDF-Text: der Betreiber stellt den PDF-Drucker einmalig um.
    public const string KeinTextStatus =
        "Kein lesbarer Text im PDF – am PDF-Drucker „Text als Text ausgeben“ einstellen und den Beleg neu drucken";

    /// <summary>
    /// Title of the foreign-document question when EigeneFrage does not apply; Anlass also returns
    /// it for the four Fremdkontakt halts.
    /// </summary>
    public const string FremdFrageTitel = "Vermutlich kein eigener Beleg";
    /// <summary>
    /// Body of the foreign-document point used with FremdFrageTitel.
    /// </summary>
    public const string FremdFrageText =
        "Das sieht nach einer Rechnung an Ihre Firma aus, nicht nach einer eigenen. Daraus wird keine E-Rechnung.";
    /// <summary>
    /// Title used instead of FremdFrageTitel when EigeneFrage holds, paired with EigeneFrageText.
    /// </summary>
    public const string EigeneFrageTitel = "Ist das Ihre Rechnung?";

    /// <summary>
    /// Title of the "kopf-vergleichen" point that BaueZuKlaeren adds while the green tick can be
    /// shown.
    /// </summary>
    public const string KopfVergleichenTitel = "Kopf einmal vergleichen";

    /// <summary>
    /// BaueZuKlaeren appends the collected header fields to this sentence when kopfSammel is not
    /// empty.
    /// </summary>
    public const string KopfVergleichenText =
        "Neues Layout: Rechnungsnummer, Datum, Kunde und Adresse bitte einmal mit dem Beleg vergleichen.";

    /// <summary>
    /// Title of the "positionen-vergleichen" point, added until PruefLage.PositionenVerglichen is
    /// set.
    /// </summary>
    public const string PositionenVergleichenTitel = "Positionen einmal vergleichen";
    public const string PositionenVergleichenText =
        "Neues Layout: Bezeichnung, Menge, Preis und Betrag jeder Position bitte einmal mit dem Beleg vergleichen.";
    /// <summary>
    /// Serves both as the field key of the sum check and as the short title of the combined sum
    /// point; BaueZuKlaeren recognises that point by comparing Kurz with this value.
    /// </summary>
    public const string SummenGruppeKurz = "Summen";

    /// <summary>
    /// Appended to the combined sum point that BauePunkte builds only for a new layout.
    /// </summary>
    public const string SummenGruppeText =
        "Neues Layout, die Positionen passen zu den gedruckten Summen. Bitte einmal mit dem Beleg vergleichen.";

    public const string TabellenPunktTitel = "Tabelle";
    /// <summary>
    /// Table point text while a preview is active; it takes precedence over the count of readings.
    /// </summary>
    public const string TabellenVorschauText = "Vorschau offen – ansehen, dann übernehmen oder verwerfen.";

    /// <summary>
    /// Title of the optional payment-code point added when BezahlCodeFehlt holds.
    /// </summary>
    public const string BezahlCodeTitel = "Bezahl-Code";

    // Wortlaut, wenn die Tabelle keine Position liefert.
    public static string TabelleOhnePositionenText(PruefAnsicht ansicht) =>
        "Keine Position gelesen – " +
        (ansicht.OhnePositionenGrund.Length > 0 ? ansicht.OhnePositionenGrund : "die Tabelle liefert keine Position") +
        ".";

    /// <summary>
    /// Set as a side effect of BauePunkte: empty in a new layout, otherwise the read sum fields
    /// that were taken out of the field points and get no point of their own.
    /// </summary>
    public IReadOnlyList<PruefFeld> OhnePunkt { get; private set; } = [];

    /// <summary>
    /// The view being judged; every derived property reads it again on access.
    /// </summary>
    private readonly PruefAnsicht _ansicht;
    /// <summary>
    /// Session state such as loading, seen positions, entered keys and comparison flags; never
    /// null, because Bewerte substitutes PruefLage.Frisch.
    /// </summary>
    private readonly PruefLage _lage;
    /// <summary>
    /// Full question list before the foreign-document filter; readiness, AllesGeklaert and the
    /// status text use this list, while ZuKlaeren may hide some of its points.
    /// </summary>
    private readonly System.Collections.Generic.List<KlaerPunkt> _alleKlaerPunkte;

    private PruefBewertung(PruefAnsicht ansicht, PruefLage lage)
    {
        // Both fields must be set before the builders run, because each builder reads them.
        _ansicht = ansicht;
        _lage = lage;
        // BauePunkte runs first; it fills Punkte and also sets OhnePunkt.
        Punkte = BauePunkte(out var folgen);
        Folgen = folgen;
        // Must follow the assignment of Punkte, because BaueZuKlaeren iterates over Punkte.
        _alleKlaerPunkte = BaueZuKlaeren();
        // Bei der Fremdfrage bleibt nur die Grundsatzfrage offen.
        ZuKlaeren = FremdFrage(ansicht) ? _alleKlaerPunkte.Where(p => p.Art == KlaerArt.FremderBeleg || !p.Offen).ToList() : _alleKlaerPunkte;
        // Runs last, because it reads Punkte and _alleKlaerPunkte.
        var status = BaueStatus();
        StatusText = status.text;
        Ampel = status.ampel;
    }

    /// <summary>
    /// An omitted or null lage falls back to PruefLage.Frisch, so callers without session state
    /// still get a complete evaluation.
    /// </summary>
    public static PruefBewertung Bewerte(PruefAnsicht ansicht, PruefLage lage = null!) => new(ansicht, lage ?? PruefLage.Frisch);

    /// <summary>
    /// Alle offenen Punkte der Prüfansicht.
    /// </summary>
    public IReadOnlyList<OffenerPunkt> Punkte { get; }

    /// <summary>
    /// Felder, die sich erst mit den Summen klären.
    /// </summary>
    public IReadOnlyList<PruefFeld> Folgen { get; }

    /// <summary>
    /// Only yellow fields with these keys become consequences, and only while the sum group field
    /// is red; they then get no point of their own.
    /// </summary>
    private static readonly HashSet<string> SummenFolgen = new(StringComparer.Ordinal)
    {
        "NettoSumme", "SteuerSumme", "BruttoSumme", "Restbetrag", "Vollstaendigkeit",
    };

    /// <summary>
    /// Light chosen by BaueStatus together with StatusText.
    /// </summary>
    public Ampel Ampel { get; }
    public string StatusText { get; }

    /// <summary>
    /// Passed through from the session state; while true, nothing counts as cleared and the status
    /// reports reading.
    /// </summary>
    public bool Laedt => _lage.Laedt;

    /// <summary>
    /// Rot an beliebiger Stelle: Felder oder offene Punkte.
    /// </summary>
    public bool PunkteRot =>
        _ansicht.Felder.Any(f => f.Ampel == Ampel.Rot) ||
        Punkte.Any(p => p.Ampel == Ampel.Rot);

    /// <summary>
    /// Same value as AllesGeklaert.
    /// </summary>
    public bool NichtsZuKlaeren => AllesGeklaert;

    /// <summary>
    /// Counts open points of the unfiltered list, so a hidden point under the foreign-document
    /// question still blocks this; a view without fields never counts as cleared.
    /// </summary>
    public bool AllesGeklaert =>
        !_alleKlaerPunkte.Any(p => p.Offen) &&
        _ansicht.Felder.Count > 0 &&
        !Laedt;

    /// <summary>Der grüne Hauptknopf ist gerade der Knopf zum Erstellen der E-Rechnung.</summary>
    public bool HauptknopfErstellt =>
        Hauptaktion(_ansicht)?.Aktion == BelegAktion.ErneutVerarbeiten &&
        !IstLayoutModus(_ansicht);

    /// <summary>
    /// Der Knopf zum Erstellen ist nur bereit, wenn kein Punkt mehr offen ist,
    /// der nicht schon durch eine Eingabe erledigt wurde.
    /// </summary>
    public bool ErstellenBereit =>
        HauptknopfErstellt &&
        _ansicht.Felder.Count > 0 &&
        !Laedt &&
        !_alleKlaerPunkte.Any(p => p.Offen && !DurchEingabeErledigt(p));

    /// <summary>
    /// True when the main button is the create button but an open point still blocks it; WartetText
    /// supplies its label then.
    /// </summary>
    public bool ErstellenWartet => HauptknopfErstellt && !ErstellenBereit;

    /// <summary>
    /// Only Muss points can be settled by input, and nothing counts while Eingetragen is empty. A
    /// point with its own Eingabe is settled when that key was entered. A plain Punkt is settled
    /// only when every one of its field keys was entered; with fields Belegnummer and Belegdatum
    /// and only Belegnummer entered, it stays open. The Count &gt; 0 check keeps All from being
    /// true for a point without fields.
    /// </summary>
    private bool DurchEingabeErledigt(KlaerPunkt p) =>
        p.Stufe == KlaerStufe.Muss && _lage.Eingetragen.Count > 0 &&
        (p.Eingabe is { } e
            ? _lage.Eingetragen.Contains(e.Schluessel)
            : p.Art == KlaerArt.Punkt && p.Felder.Count > 0 &&
              p.Felder.All(f => _lage.Eingetragen.Contains(f.Schluessel)));

    /// <summary>
    /// Geklärt bis auf die Grundsatzfrage eines fremden Belegs.
    /// </summary>
    public bool GeklaertNachAusweg =>
        !_alleKlaerPunkte.Any(p => p.Offen && p.Art != KlaerArt.FremderBeleg) &&
        _ansicht.Felder.Count > 0 &&
        !Laedt;

    /// <summary>
    /// Knopf-Beschriftung, solange der Knopf wartet: beim Lesen ein Hinweis,
    /// sonst die Anzahl der offenen Punkte.
    /// </summary>
    public string WartetText => Laedt ? "Der Beleg wird noch gelesen – bitte einen Moment" :
        OffenZahl == 1 ? "Noch 1 Punkt offen – bitte erst prüfen" :
        OffenZahl > 1 ? $"Noch {OffenZahl} Punkte offen – bitte erst prüfen" :
        NichtsGelesenKnopfText;

    /// <summary>
    /// Texts of the position-related points, in the order BauePunkte added them.
    /// </summary>
    public IReadOnlyList<string> PositionsHinweise => Punkte
        .Where(p => p.Art is PunktArt.Plausibilitaet or PunktArt.AuffaelligePosition
            or PunktArt.UebergangeneZeilen)
        .Select(p => p.Text)
        .ToList();

    /// <summary>
    /// Delegates the halt check to PruefAnsichtDienst.
    /// </summary>
    public static bool IstLayoutModus(PruefAnsicht ansicht) => PruefAnsichtDienst.IstLayoutModus(ansicht.Halt);

    /// <summary>
    /// The first offered action of the three main kinds, in the order of ansicht.Aktionen; null if
    /// none is offered.
    /// </summary>
    public static AktionsAngebot? Hauptaktion(PruefAnsicht ansicht) => ansicht.Aktionen
        .FirstOrDefault(a => a.Aktion is BelegAktion.ErneutVerarbeiten or BelegAktion.NeuLesen or BelegAktion.LayoutBearbeitungBeenden);

    /// <summary>
    /// Fremdfrage: Der Beleg gehört vermutlich nicht zur eigenen Firma, die
    /// Pipeline soll nicht weiterlaufen.
    /// </summary>
    public static bool FremdFrage(PruefAnsicht ansicht) =>
        ansicht.Aktionen.Any(a => a.Aktion is BelegAktion.IstEigenerBeleg or BelegAktion.AnAndereFirmaUebergeben)
        && ansicht.Aktionen.Any(a => a.Aktion == BelegAktion.Verwerfen)
        && !IstLayoutModus(ansicht)
        && ansicht.Halt.Art != HaltArt.FalscheFirma;

    /// <summary>
    /// Der grüne Haken wird nur in einem Halt gezeigt, in dem er auch
    /// gedrückt werden kann.
    /// </summary>
    public static bool ZeigtHaken(PruefAnsicht ansicht, bool laedt) =>
        !laedt && !IstLayoutModus(ansicht) && ansicht.Felder.Count > 0 &&
        Hauptaktion(ansicht) != null &&
        !FremdFrage(ansicht) &&
        ansicht.Halt.Art is HaltArt.NeuesLayout or HaltArt.Lernphase;

    /// <summary>
    /// Summenprobe: Die Summen-Gruppe ist nicht rot.
    /// </summary>
    public static bool SummenProbeOk(PruefAnsicht ansicht) =>
        ansicht.Felder.FirstOrDefault(f => f.Schluessel == SummenGruppeKurz)?.Ampel != Ampel.Rot;

    /// <summary>
    /// Summenproblem im neuen Layout: Probe nicht bestanden oder keine Positionen.
    /// </summary>
    public static bool SummenproblemImNeuenLayout(PruefAnsicht ansicht) =>
        !IstLayoutModus(ansicht) && ansicht.Halt.Art == HaltArt.NeuesLayout &&
        ansicht.Halt.Ausserdem?.Art is HaltArt.SteuerAngabe or HaltArt.OhneWort &&
        (!SummenProbeOk(ansicht) || ansicht.Positionen.Count == 0);

    /// <summary>
    /// Outside layout mode only; in layout mode the status text comes from the layout branch
    /// instead.
    /// </summary>
    public static bool LayoutNichtLesbar(PruefAnsicht ansicht) =>
        !IstLayoutModus(ansicht) && ansicht.Halt.Art == HaltArt.NichtLesbar;

    /// <summary>
    /// Der grüne Hauptknopf sperrt das Erstellen, solange ein Feld rot ist.
    /// </summary>
    public static bool ErstellenGesperrt(PruefAnsicht ansicht) =>
        Hauptaktion(ansicht)?.Aktion == BelegAktion.ErneutVerarbeiten &&
        !IstLayoutModus(ansicht) &&
        ansicht.Felder.Any(f => f.Ampel == Ampel.Rot);

    /// <summary>
    /// Requires no preview, a main action, a sealable halt and no red field; with no fields at all,
    /// the All check is true.
    /// </summary>
    public static bool SiegelMoeglich(PruefAnsicht ansicht, bool vorschauAktiv) =>
        !vorschauAktiv &&
        Hauptaktion(ansicht) != null &&
        SiegelHalt(ansicht.Halt.Art) &&
        ansicht.Felder.All(f => f.Ampel != Ampel.Rot);

    /// <summary>
    /// Prüf-Halte, in denen gesiegelt werden kann.
    /// </summary>
    public static bool SiegelHalt(HaltArt art) =>
        art is HaltArt.Bereit or HaltArt.NeuesLayout or HaltArt.Lernphase;

    /// <summary>
    /// Bereit gives green, NeuesLayout and Lernphase give yellow, and any other halt kind gives
    /// red.
    /// </summary>
    public static Ampel VorabAmpel(HaltGrund halt) =>
        halt.Art == HaltArt.Bereit ? Ampel.Gruen :
        halt.Art is HaltArt.NeuesLayout or HaltArt.Lernphase ? Ampel.Gelb : Ampel.Rot;

    /// <summary>
    /// Optionales Feld ohne Wert: nur gelb gezeigt, kein eigener Punkt.
    /// </summary>
    public static bool IstOptionaleLuecke(PruefFeld feld) =>
        feld.Ampel == Ampel.Gelb &&
        string.IsNullOrWhiteSpace(feld.Wert) &&
        string.Equals(feld.Hinweis, "nicht gefunden (optional)", StringComparison.Ordinal);

    /// <summary>
    /// Ein gelbes Feld lässt sich bestätigen, wenn es eine Stelle hat, aus den
    /// Positionen errechnet oder unbelegt ist.
    /// </summary>
    public static bool IstBestaetigbar(PruefFeld feld) =>
        feld.Ampel == Ampel.Gelb &&
        (feld.Stelle != null || IstErrechneteSumme(feld) || IstUnbelegt(feld));

    /// <summary>
    /// Gelbes Feld ohne Stelle, das aus Beleg und Positionen rechenbar ist.
    /// </summary>
    public static bool IstUnbelegt(PruefFeld feld) =>
        feld.Ampel == Ampel.Gelb && feld.Stelle == null &&
        feld.Schluessel is "SteuerJeSatz" or "Vorauszahlung" or SummenGruppeKurz or "PositionenAusBetragszeilen";

    /// <summary>
    /// Aus den Positionen gerechnete Summe: Wert ohne Stelle.
    /// </summary>
    public static bool IstErrechneteSumme(PruefFeld feld) =>
        feld.Stelle == null &&
        feld.Schluessel is "NettoSumme" or "SteuerSumme" or "BruttoSumme" &&
        feld.Wert.Length > 0;

    /// <summary>
    /// Bezeichnung des Feldes; bei Gutschriften mit dem passenden Belegwort.
    /// </summary>
    public static string Bezeichnung(PruefFeld feld, bool gutschrift) =>
        gutschrift ? BelegWort(feld) : feld.Bezeichnung;

    /// <summary>
    /// Only the number and the date get credit-note wording; every other field keeps its own label.
    /// </summary>
    private static string BelegWort(PruefFeld feld) => feld.Schluessel switch
    {
        "Belegnummer" => "Gutschriftnummer",
        "Belegdatum" => "Gutschriftsdatum",
        _ => feld.Bezeichnung,
    };

    /// <summary>
    /// Erster Satz des Textes, auf höchstens <paramref name="max"/> Zeichen gekürzt.
    /// </summary>
    public static string ErsterSatz(string? text, int max)
    {
        // Null becomes empty, so the method returns an empty string for null input.
        var satz = (text ?? string.Empty).Trim();
        // A sentence ends at a period followed by a space; a final period without a trailing space
        // does not cut.
        var ende = satz.IndexOf(". ", StringComparison.Ordinal);
        // The check for greater than zero keeps the text whole when it starts with ". ".
        if (ende > 0)
        {
            satz = satz[..ende];
        }
        // Longer texts keep max minus one characters plus an ellipsis, so the result is exactly
        // max characters long; with max 60 and 80 remaining characters, 59 characters and "…"
        // remain.
        return satz.Length > max ? satz[..(max - 1)] + "…" : satz;
    }

    /// <summary>
    /// Anlass des Halts als kurzer Satzanfang, oder null.
    /// </summary>
    public static string? Anlass(PruefAnsicht ansicht)
    {
        var halt = ansicht.Halt;
        // A non-null layout name takes precedence over the halt kind.
        var layout = PruefAnsichtDienst.LayoutImModus(halt);
        if (layout != null)
        {
            return "Layout „" + layout + "“ bearbeiten";
        }
        // Halts without a listed kind yield null, and BaueStatus then shows the reasoning without
        // a prefix.
        return halt.Art switch
        {
            HaltArt.NeuesLayout => "Neues Layout",
            HaltArt.Lernphase => "Layout in der Lernphase",
            HaltArt.FalscheFirma => "Beleg einer anderen Firma",
            HaltArt.NichtLesbar => "Layout nicht lesbar",
            HaltArt.FremdkontaktRueckfrage or HaltArt.FremdkontaktUebergabe
                or HaltArt.FremdkontaktBestaetigt or HaltArt.FremdkontaktEigenerBeleg => FremdFrageTitel,
            _ => null,
        };
    }

    /// <summary>
    /// Plausibilitätswarnungen zu Positionen, die noch nicht gesehen wurden,
    /// ergänzt um Rechenproben aus dem Tabellenbild.
    /// </summary>
    public static IReadOnlyList<PositionsWarnung> OffeneWarnungen(PruefAnsicht ansicht, IReadOnlyCollection<string> gesehen)
    {
        // The list is copied, so the extra arithmetic checks do not change the view's own
        // warnings.
        var alle = ansicht.PlausibilitaetsWarnungen.ToList();
        // The table image is only used when its block count equals the number of positions that
        // are neither Ersatz nor Neu; with 5 positions, one of them Neu, the image needs exactly 4
        // blocks.
        if (ansicht.Tabellenbild is { } bild &&
            bild.Positionen.Count == ansicht.Positionen.Count(p => p.Herkunft is not (PositionsHerkunft.Ersatz or PositionsHerkunft.Neu)))
        {
            // A block adds a warning only if it is flagged, no warning for that number exists yet,
            // and a Gelesen position carries the same number.
            foreach (var block in bild.Positionen.Where(b =>
                b.HatWarnung &&
                alle.All(w => w.Nummer != b.Nummer) &&
                ansicht.Positionen.Any(p => p.Nummer == b.Nummer && p.Herkunft == PositionsHerkunft.Gelesen)))
            {
                alle.Add(new PositionsWarnung(block.Nummer, "Rechenprobe", $"Position {block.Nummer}: Menge × Preis passt nicht zum Betrag ({block.Warnung})"));
            }
        }
        // Maps a position number to its id, or to an empty string when no position has that
        // number.
        string IdVon(int nummer) => ansicht.Positionen.FirstOrDefault(p => p.Nummer == nummer)?.Id ?? string.Empty;
        // Warnings whose position id is in gesehen are dropped; the rest are sorted by position
        // number.
        return alle
            .Where(w => !gesehen.Contains(IdVon(w.Nummer)))
            .OrderBy(w => w.Nummer)
            .ToList();
    }

    /// <summary>
    /// Builds the open points in a fixed order: field points with red first, the combined sum
    /// point, position warnings, a striking position, skipped rows, and at most one point about
    /// missing positions. It also returns the consequence fields and sets OhnePunkt.
    /// </summary>
    private System.Collections.Generic.List<OffenerPunkt> BauePunkte(out IReadOnlyList<PruefFeld> folgenListe)
    {
        var punkte = new System.Collections.Generic.List<OffenerPunkt>();
        var felder = _ansicht.Felder;
        var gutschrift = _ansicht.IstGutschrift;
        // Key to the consequence rule: only a red sum group pulls the dependent yellow sum fields
        // out of the field points.
        var summenRot = felder.Any(f => f.Schluessel == SummenGruppeKurz && f.Ampel == Ampel.Rot);
        var folgen = summenRot
            ? felder.Where(f => f.Ampel == Ampel.Gelb && SummenFolgen.Contains(f.Schluessel)).ToList()
            : new System.Collections.Generic.List<PruefFeld>();
        // Only the first substitute position is considered.
        var ersatz = _ansicht.Positionen.FirstOrDefault(p => p.Herkunft == PositionsHerkunft.Ersatz);
        // A corrective action for the substitute's number counts as resolved, so no
        // missing-positions point follows.
        var ersatzKorrigiert = ersatz != null && _ansicht.PositionsAktionen.Any(k => k.Nummer == ersatz.Nummer);
        // A view marked OhnePositionstabelle raises neither missing-positions point.
        var ohnePositionen = ersatz != null && !ersatzKorrigiert && !_ansicht.OhnePositionstabelle;
        if (ohnePositionen)
        {
            // The yellow completeness hint about the position table joins the consequences, so it
            // is left out of the field points; the table point added further down speaks for it.
            folgen.AddRange(felder.Where(f =>
                f != null && f.Schluessel == "Vollstaendigkeit" && f.Ampel == Ampel.Gelb &&
                f.Hinweis.Contains("Positionstabelle", StringComparison.Ordinal)));
        }
        // Read sums with only the generic hint are taken out of the field points when the sums are
        // backed by positions, outside layout mode, and in a new layout or with a read gross
        // total. In a new layout they become one combined point; otherwise they end up in
        // OhnePunkt.
        var summenGruppe = SummenBelegt(_ansicht) && !IstLayoutModus(_ansicht) && (IstNeuesLayout(_ansicht) || GesamtbetragGelesen(_ansicht))
            ? felder.Where(IstSummeOhneEigeneFrage).ToList()
            : new System.Collections.Generic.List<PruefFeld>();
        // Rote Felder mit gleichem Hinweis bilden einen Punkt, alle übrigen je einen eigenen.
        var gruppen = felder
            .Where(f => f.Ampel != Ampel.Gruen &&
                !folgen.Any(g => ReferenceEquals(g, f)) &&
                !summenGruppe.Any(g => ReferenceEquals(g, f)) &&
                !IstOptionaleLuecke(f))
            .OrderBy(f => f.Ampel == Ampel.Rot ? 0 : 1)
            .Select((f, i) => (Feld: f, Index: i))
            .GroupBy(
                t => t.Feld.Ampel == Ampel.Rot && !string.IsNullOrWhiteSpace(t.Feld.Hinweis)
                    ? "rot|" + t.Feld.Hinweis
                    : "einzeln|" + t.Index.ToString(CultureInfo.InvariantCulture),
                t => t.Feld);
        foreach (var gruppe in gruppen)
        {
            // Light, hint and confirmability of the point are taken from the first field of the
            // group.
            var erstes = gruppe.First();
            var namen = string.Join(", ", gruppe.Select(f => Bezeichnung(f, gutschrift)));
            var istSummen = gruppe.Any(f => f.Schluessel == SummenGruppeKurz);
            // The gap text is attached only to the point that contains the sum group field.
            var luecke = istSummen ? _ansicht.SummenLuecke : null;
            // A point without a hint shows only the names; otherwise it reads like "Belegnummer:
            // fehlt", followed by any gap text.
            var satz = (string.IsNullOrWhiteSpace(erstes.Hinweis) ? namen : namen + ": " + erstes.Hinweis) +
                (luecke != null ? " " + luecke.Text : string.Empty);
            // The consequence sentence appears only on the sum point, and only when consequence
            // fields exist.
            punkte.Add(new OffenerPunkt(PunktArt.Feld, erstes.Ampel, satz, namen)
            {
                Felder = gruppe.ToList(),
                Bestaetigbar = IstBestaetigbar(erstes),
                Luecke = luecke,
                Folgen = istSummen && folgen.Count > 0
                    ? "Daraus folgt: " + string.Join(", ", folgen.Select(f => Bezeichnung(f, gutschrift))) + " – klärt sich mit den Summen"
                    : string.Empty,
            });
        }
        // The combined sum point can be confirmed only if every one of its fields is confirmable.
        if (summenGruppe.Count > 0 && IstNeuesLayout(_ansicht))
        {
            punkte.Add(new OffenerPunkt(
                    PunktArt.Feld, Ampel.Gelb,
                    $"{SummenGruppeKurz}: {string.Join("; ", summenGruppe.Select(f => Bezeichnung(f, gutschrift) + ": " + f.Hinweis))}. {SummenGruppeText}",
                    SummenGruppeKurz)
                { Felder = summenGruppe, Bestaetigbar = summenGruppe.All(IstBestaetigbar) });
        }
        // Reads lage.Gesehen, so positions the user has already looked at produce no new point.
        foreach (var warnung in OffeneWarnungen(_ansicht, _lage.Gesehen))
        {
            punkte.Add(new OffenerPunkt(
                    PunktArt.Plausibilitaet, Ampel.Gelb, Klartext.Bereinige(warnung.Meldung),
                    $"Position {warnung.Nummer}: richtig gelesen?")
                { Position = warnung.Nummer });
        }
        // The short title is the first sentence of the cleaned message, cut to 60 characters.
        if (_ansicht.PraegnantePosition is { } auffaellig)
        {
            punkte.Add(new OffenerPunkt(
                    PunktArt.AuffaelligePosition, Ampel.Gelb, Klartext.Bereinige(auffaellig.Meldung),
                    ErsterSatz(Klartext.Bereinige(auffaellig.Meldung), 60))
                { Position = auffaellig.Nummer });
        }
        // Singular and plural wording, for example "3 Zeilen im Beleg sehen wie Positionen aus…".
        var uebergangen = _ansicht.UebergangeneZeilen.Count;
        if (uebergangen > 0)
        {
            var zeilenText = uebergangen == 1
                ? "1 Zeile im Beleg sieht wie eine Position aus, wurde aber nicht übernommen"
                : $"{uebergangen} Zeilen im Beleg sehen wie Positionen aus, wurden aber nicht übernommen";
            punkte.Add(new OffenerPunkt(PunktArt.UebergangeneZeilen, Ampel.Gelb, zeilenText, ErsterSatz(zeilenText, 60)));
        }
        // The else chain adds at most one of three points: table without positions (with a
        // reason), no table (as a question), or the red point for an empty position list with a
        // Vorlage set.
        if (ohnePositionen && _ansicht.LayoutHatTabelle)
        {
            punkte.Add(new OffenerPunkt(PunktArt.TabelleOhnePositionen, Ampel.Gelb, TabelleOhnePositionenText(_ansicht), "Keine Position gelesen")
                { Position = ersatz!.Nummer });
        }
        else if (ohnePositionen)
        {
            punkte.Add(new OffenerPunkt(PunktArt.OhneTabelle, Ampel.Gelb, OhneTabelleFrage, "Keine Positionstabelle")
                { Position = ersatz!.Nummer });
        }
        else if (_ansicht.Positionen.Count == 0 && !string.IsNullOrEmpty(_ansicht.Vorlage))
        {
            punkte.Add(new OffenerPunkt(PunktArt.KeinePositionen, Ampel.Rot, KeinePositionenText, ErsterSatz(KeinePositionenText, 60)));
        }
        folgenListe = folgen;
        // Outside a new layout, the extracted sums are published here instead of forming a point.
        OhnePunkt = IstNeuesLayout(_ansicht) ? Array.Empty<PruefFeld>() : summenGruppe;
        return punkte;
    }

    /// <summary>
    /// Neues Layout: Erstkontakt oder Lernphase.
    /// </summary>
    public static bool IstNeuesLayout(PruefAnsicht ansicht) =>
        ansicht.Halt.Art is HaltArt.NeuesLayout or HaltArt.Lernphase;

    /// <summary>
    /// Summenprobe grün, Positionen vorhanden und keine davon ersetzt oder aus
    /// Betragszeilen gewonnen.
    /// </summary>
    public static bool SummenBelegt(PruefAnsicht ansicht) =>
        ansicht.Felder.Any(f => f is { Schluessel: SummenGruppeKurz, Ampel: Ampel.Gruen }) &&
        ansicht.Positionen.Count > 0 &&
        ansicht.Positionen.All(p => p.Herkunft != PositionsHerkunft.Ersatz) &&
        ansicht.Felder.All(f => f.Schluessel != "PositionenAusBetragszeilen");

    /// <summary>
    /// Gelbe, gelesene Summe ohne eigene Frage: höchstens eine Antwort und nur
    /// der allgemeine Prüfhinweis.
    /// </summary>
    public static bool IstSummeOhneEigeneFrage(PruefFeld feld) =>
        feld.Ampel == Ampel.Gelb &&
        feld.Stelle != null &&
        feld.Schluessel is "NettoSumme" or "SteuerSumme" or "BruttoSumme" &&
        !(feld.Antworten.Count > 1) &&
        feld.Hinweis is "nicht ganz sicher gelesen – bitte prüfen" or "bitte kurz bestätigen";

    /// <summary>
    /// Der Gesamtbetrag wurde an einer Stelle gelesen, grün oder ohne eigene Frage.
    /// </summary>
    public static bool GesamtbetragGelesen(PruefAnsicht ansicht) =>
        ansicht.Felder.Any(f =>
            f.Schluessel == "BruttoSumme" && f.Stelle != null &&
            (f.Ampel == Ampel.Gruen || IstSummeOhneEigeneFrage(f)));

    /// <summary>
    /// Gelb nur, weil das Layout die Stelle noch nicht kennt.
    /// </summary>
    public static bool IstNurNeuesLayout(PruefFeld feld) =>
        feld.Ampel == Ampel.Gelb && feld.Antworten.Count <= 1 && feld.Stelle != null &&
        feld.Hinweis.EndsWith(", das Layout kennt die Stelle noch nicht – ist das der richtige Wert?", StringComparison.Ordinal);

    public static string GrundOhneFrage(PruefFeld feld) =>
        feld.Hinweis.EndsWith(", das Layout kennt die Stelle noch nicht – ist das der richtige Wert?", StringComparison.Ordinal)
            ? feld.Hinweis[..^", das Layout kennt die Stelle noch nicht – ist das der richtige Wert?".Length]
            : feld.Hinweis;

    /// <summary>
    /// Eigene Frage: Fremdfrage, der Beleg richtet sich nicht an die eigene
    /// Firma, und er kann als eigener Beleg übernommen werden.
    /// </summary>
    public static bool EigeneFrage(PruefAnsicht ansicht) =>
        FremdFrage(ansicht) && !ansicht.AnEigeneFirma &&
        ansicht.Aktionen.Any(a => a.Aktion == BelegAktion.IstEigenerBelegFuerLayout);

    public static string EigeneFrageText(PruefAnsicht ansicht) =>
        "Ihre IBAN und USt-IdNr. stehen nicht lesbar auf dem Beleg (z. B. nur als Bild im Briefkopf). " +
        (ansicht.KundeName.Length > 0
            ? "Empfänger ist „" + ansicht.KundeName + "“, nicht Ihre Firma."
            : "Empfänger ist nicht Ihre Firma.");

    /// <summary>Kein Bezahl-Code, ohne dass er bewusst abgeschaltet wurde.</summary>
    public static bool BezahlCodeFehlt(PruefAnsicht ansicht) =>
        ansicht.BezahlCode?.Plan is { MitCode: false } plan && plan.Grund != "Für diesen Beleg abgeschaltet.";

    /// <summary>
    /// Abschnitt der Infobox, in den ein Punkt gehört.
    /// </summary>
    private static KlaerAbschnitt AbschnittVon(OffenerPunkt punkt)
    {
        // Every non-field point belongs to the table section.
        if (punkt.Art != PunktArt.Feld)
        {
            return KlaerAbschnitt.Tabelle;
        }
        // The section of a field point depends only on the key of its first field.
        var schluessel = punkt.Felder.Count > 0 ? punkt.Felder[0].Schluessel : string.Empty;
        if (schluessel is "Vollstaendigkeit" or "PositionenAusBetragszeilen")
        {
            return KlaerAbschnitt.Tabelle;
        }
        // Any group other than the listed ones falls into the payment section.
        return AmpelDarstellung.GruppeVon(schluessel) switch
        {
            "Absender" or "Empfänger" or "Rechnung" => KlaerAbschnitt.Kopf,
            "Beträge" => KlaerAbschnitt.Summen,
            _ => KlaerAbschnitt.Zahlung,
        };
    }

    /// <summary>
    /// Der Schlüssel bindet einen Punkt; er bleibt bei Neubewertungen derselbe.
    /// </summary>
    private string SchluesselVon(OffenerPunkt punkt) => punkt.Art switch
    {
        PunktArt.Feld => $"feld:{string.Join("+", punkt.Felder.Select(f => f.Schluessel + "/" + f.Bezeichnung))}",
        PunktArt.Plausibilitaet or PunktArt.AuffaelligePosition =>
            $"position:{punkt.Art}:{_ansicht.Positionen.FirstOrDefault(p => p.Nummer == punkt.Position)?.Id ?? punkt.Position.ToString(CultureInfo.InvariantCulture)}",
        _ => "tabelle:" + punkt.Art,
    };

    /// <summary>
    /// Titel sind in der Infobox die Überschrift, also weg; Sätze, die nichts
    /// mehr sagen würden, kommen leer an.
    /// </summary>
    private static string SatzOhneTitel(string text, string titel) =>
        text.StartsWith(titel + ": ", StringComparison.Ordinal) ? text[(titel.Length + 2)..] :
        string.Equals(text, titel, StringComparison.Ordinal) ? string.Empty : text;

    /// <summary>
    /// Von links oben nach rechts unten; Felder ohne Stelle kommen zuletzt.
    /// </summary>
    private static (int seite, double obenY, double links) Lesefolge(IReadOnlyList<PruefFeld> felder)
    {
        // The first field that has a Stelle decides the place of the whole point.
        var stelle = felder.FirstOrDefault(f => f.Stelle != null)?.Stelle;
        // The tuple sorts by page, then by larger Y first through negation, then by X; without a
        // Stelle, int.MaxValue sorts the point last.
        return stelle == null ? (int.MaxValue, 0, 0) : (stelle.Seite, -stelle.Y, stelle.X);
    }

    /// <summary>
    /// Alle zu klärenden Punkte, geordnet nach offen, Abschnitt, Stufe, Rang
    /// und Lesereihenfolge; offene Punkte werden fortlaufend nummeriert.
    /// </summary>
    private System.Collections.Generic.List<KlaerPunkt> BaueZuKlaeren()
    {
        // Eingang records the insertion index and is the final tie-breaker in the sort, so
        // otherwise equal points keep the order in which they were added.
        var liste = new System.Collections.Generic.List<(KlaerPunkt Punkt, int Rang, (int seite, double obenY, double links) Lese, int Eingang)>();
        // Defaults to rank 1; a missing reading position sorts last.
        void haenge(KlaerPunkt punkt, int rang = 1, (int seite, double obenY, double links)? lese = null)
            => liste.Add((punkt, rang, lese ?? (int.MaxValue, 0, 0), liste.Count));
        // The foreign-document question is a Muss point and is always added first.
        if (FremdFrage(_ansicht))
        {
            haenge(EigeneFrage(_ansicht)
                ? new KlaerPunkt("fremd", KlaerArt.FremderBeleg, KlaerAbschnitt.FremderBeleg, KlaerStufe.Muss, EigeneFrageTitel, EigeneFrageText(_ansicht))
                : new KlaerPunkt("fremd", KlaerArt.FremderBeleg, KlaerAbschnitt.FremderBeleg, KlaerStufe.Muss, FremdFrageTitel, FremdFrageText),
                rang: 1);
        }
        // The comparison points depend on the same conditions as the green tick.
        var hakenMoeglich = ZeigtHaken(_ansicht, _lage.Laedt);
        // Kopf-Felder, die nur wegen des neuen Layouts gelb sind, werden im
        // Sammel-Punkt „Kopf einmal vergleichen" gebündelt.
        var kopfSammel = new System.Collections.Generic.List<PruefFeld>();
        foreach (var p in Punkte)
        {
            // A header point with exactly one field, yellow only because the layout does not know
            // the position, is collected instead of becoming its own entry.
            if (hakenMoeglich && p is { Art: PunktArt.Feld } &&
                p.Felder is [{ } stiller] && IstNurNeuesLayout(stiller) &&
                AbschnittVon(p) == KlaerAbschnitt.Kopf)
            {
                kopfSammel.Add(stiller);
                continue;
            }
            // A combined sum point whose fields all lack their own question becomes a Summen entry
            // with the fixed key "summen"; other points are keyed by SchluesselVon.
            var summeAbhaken = p.Art == PunktArt.Feld &&
                p.Kurz == SummenGruppeKurz && p.Felder.Count > 0 &&
                p.Felder.All(IstSummeOhneEigeneFrage);
            // Red points become Muss and all others Pruefen; the title prefix is removed from the
            // text. Field points sort by their field positions, and other points by the first
            // Stelle of the matching position.
            haenge(new KlaerPunkt(
                    summeAbhaken ? "summen" : SchluesselVon(p),
                    summeAbhaken ? KlaerArt.Summen : KlaerArt.Punkt,
                    AbschnittVon(p),
                    p.Ampel == Ampel.Rot ? KlaerStufe.Muss : KlaerStufe.Pruefen,
                    p.Kurz,
                    SatzOhneTitel(p.Text, p.Kurz))
                { Punkt = p, Felder = p.Felder, Position = p.Position, Bestaetigbar = p.Bestaetigbar },
                rang: 1,
                lese: p.Art == PunktArt.Feld
                    ? Lesefolge(p.Felder)
                    : (_ansicht.Positionen.FirstOrDefault(q => q.Nummer == p.Position)?.Stellen is { Count: > 0 } s)
                        ? (s[0].Seite, -s[0].Y, s[0].X)
                        : null);
        }
        // The entry stays even after the header was compared, as long as collected fields still
        // need a look; rank 2 places it after rank 1 entries of the same section and stage.
        if (hakenMoeglich && (!_lage.KopfVerglichen || kopfSammel.Count > 0))
        {
            haenge(new KlaerPunkt(
                    "kopf-vergleichen", KlaerArt.KopfVergleichen, KlaerAbschnitt.Kopf,
                    KlaerStufe.Pruefen, KopfVergleichenTitel,
                    KopfVergleichenText + (kopfSammel.Count == 0
                        ? string.Empty
                        : " Noch nie an dieser Stelle gelesen: " + string.Join("; ",
                            kopfSammel.Select(f => $"{PruefBewertung.Bezeichnung(f, _ansicht.IstGutschrift)} {f.Wert} ({GrundOhneFrage(f)})")) + ".")) { Felder = kopfSammel, Bestaetigbar = true },
                rang: 2);
        }
        // Added until the positions have been compared once.
        if (hakenMoeglich && !_lage.PositionenVerglichen)
        {
            haenge(new KlaerPunkt(
                    "positionen-vergleichen", KlaerArt.PositionenVergleichen, KlaerAbschnitt.Tabelle,
                    KlaerStufe.Pruefen, PositionenVergleichenTitel, PositionenVergleichenText) { Bestaetigbar = true },
                rang: 2);
        }
        // Offene Eingaben gehören zu den offenen Fragen der Infobox, sofern
        // kein Punkt ihr Feld schon führt.
        foreach (var e in _ansicht.Eingaben.Where(e =>
            !Punkte.Any(p => p.Felder.Any(f => f.Schluessel == e.Schluessel))))
        {
            // Only inputs whose key no point already carries get their own entry; optional inputs
            // are Freiwillig, all others Muss.
            haenge(new KlaerPunkt(
                $"eingabe:{e.Schluessel}", KlaerArt.Eingabe, KlaerAbschnitt.FehlendeAngaben,
                e.Optional ? KlaerStufe.Freiwillig : KlaerStufe.Muss, e.Bezeichnung, e.Hinweis) { Eingabe = e });
        }
        var layoutModus = IstLayoutModus(_ansicht);
        if (!layoutModus)
        {
            // Rank 0 puts it before other table entries of equal stage. Only entries added before
            // it count toward its stage, so it is Pruefen when one of those is open and Freiwillig
            // otherwise.
            if (_lage.VorschauAktiv || _lage.Lesarten > 0)
            {
                haenge(new KlaerPunkt(
                        "tabelle", KlaerArt.Tabelle, KlaerAbschnitt.Tabelle,
                        liste.Any(t => t.Punkt.Offen) ? KlaerStufe.Pruefen : KlaerStufe.Freiwillig,
                        TabellenPunktTitel,
                        _lage.VorschauAktiv ? TabellenVorschauText :
                        _lage.Lesarten == 1 ? "1 Vorschlag, wie die Tabelle gelesen werden könnte – ansehen."
                        : $"{_lage.Lesarten} Vorschläge, wie die Tabelle gelesen werden könnte – ansehen."),
                    rang: 0);
            }
        }
        // Kopf-Angaben, die keinem Wert zugeordnet sind.
        if (!layoutModus)
        {
            // Each unassigned header text is an optional question, placed at its own position on
            // the page.
            foreach (var a in _ansicht.AngabenAngebote)
            {
                haenge(new KlaerPunkt(
                        "angabe:" + a.Schluessel, KlaerArt.KopfAngabe, KlaerAbschnitt.Kopf,
                        KlaerStufe.Freiwillig, a.Text, "steht auf dem Beleg und ist keinem Wert zugeordnet – gehört das in die E-Rechnung?") { Angabe = a },
                    rang: 1, lese: (a.Stelle.Seite, -a.Stelle.Y, a.Stelle.X));
            }
        }
        // BezahlCodeFehlt already ensured that the plan exists, so Plan.Grund can be read.
        if (BezahlCodeFehlt(_ansicht))
        {
            haenge(new KlaerPunkt(
                "bezahlcode", KlaerArt.BezahlCode, KlaerAbschnitt.Zahlung,
                KlaerStufe.Freiwillig,
                BezahlCodeTitel,
                "Kein Bezahl-Code: " + _ansicht.BezahlCode.Plan.Grund));
        }
        // Stabile Nummern über den vollen Bestand.
        var nummer = 0;
        // Sorted by open first, then section, stage, rank, reading position and insertion. Open
        // entries are numbered 1, 2, 3 in this order, and closed entries keep the number they had.
        return liste
            .OrderBy(t => t.Punkt.Offen ? 0 : 1).ThenBy(t => t.Punkt.Abschnitt).ThenBy(t => t.Punkt.Stufe)
            .ThenBy(t => t.Rang).ThenBy(t => t.Lese).ThenBy(t => t.Eingang)
            .Select(t => t.Punkt.Offen ? t.Punkt with { Nummer = ++nummer } : t.Punkt)
            .ToList();
    }

    /// <summary>
    /// Checks special cases in a fixed order; the first match wins. Loading, layout mode, wrong
    /// company, missing text, program error, sum problem and unreadable layout all come before the
    /// stop case.
    /// </summary>
    private (string text, Ampel ampel) BaueStatus()
    {
        var halt = _ansicht.Halt;
        // Any required input or any open point stops the process.
        var stopp = _ansicht.Eingaben.Any(e => !e.Optional) || Punkte.Count > 0;
        // Titles of open entries except the foreign-document question, ordered by stage so
        // required ones are named first.
        var offen = _alleKlaerPunkte
            .Where(p => p.Offen && p.Art != KlaerArt.FremderBeleg)
            .OrderBy(p => p.Stufe)
            .Select(p => p.Titel)
            .ToList();
        // Foreign identifiers, a required input, a red field, or a red point with no positions
        // turn a stop red.
        var rot = halt.MitFremdenKennungen ||
            _ansicht.Eingaben.Any(e => !e.Optional) ||
            _ansicht.Felder.Any(f => f.Ampel == Ampel.Rot) ||
            (_ansicht.Positionen.Count == 0 && Punkte.Any(p => p.Ampel == Ampel.Rot));
        var anlass = Anlass(_ansicht);
        // Position warnings have titles starting with "Position ", so a list made only of those
        // gets the position wording.
        var nurPositionen = offen.Count > 0 && offen.All(t => t.StartsWith("Position ", StringComparison.Ordinal));
        var mehr = offen.Count > 2 ? " …" : string.Empty;
        // Only two titles are named; with A, B and C open, the text reads "3 Punkte offen: A, B
        // …".
        var begruendet = offen.Count == 0
            ? string.Empty
            : nurPositionen
                ? "Positionen bitte prüfen: " + string.Join(", ", offen.Take(2)) + mehr
                : (offen.Count == 1 ? "1 Punkt" : $"{offen.Count} Punkte") + " offen: " + string.Join(", ", offen.Take(2)) + mehr;
        var layoutModus = IstLayoutModus(_ansicht);
        var haken = ZeigtHaken(_ansicht, _lage.Laedt);
        // Reading takes precedence over every other state.
        if (_lage.Laedt)
        {
            return ("Beleg wird gelesen …", Ampel.Gelb);
        }
        if (layoutModus)
        {
            var meldung = halt.Meldung;
            // Joins the non-empty parts with " · "; without a message and without reasoning, it
            // adds the note that changes apply to the layout.
            var text = string.Join(" · ", new[] { anlass, meldung, begruendet }.Where(t => t.Length > 0)) +
                (meldung.Length == 0 && begruendet.Length == 0 ? " · keine E-Rechnung, Änderungen gelten für das Layout" : string.Empty);
            // Green only when nothing stops and the halt carries no message.
            return (text, stopp || meldung.Length > 0 ? Ampel.Gelb : Ampel.Gruen);
        }
        if (halt.Art == HaltArt.FalscheFirma)
        {
            // Without a known company name, the wording falls back to "einer anderen Firma".
            var firma = halt.Firma.Length > 0 ? halt.Firma : "einer anderen Firma";
            return ($"Beleg der Firma „{firma}“ – bitte übergeben, bestätigen oder „Keine E-Rechnung“ wählen", Ampel.Rot);
        }
        if (halt.Art == HaltArt.KeinText)
        {
            return (KeinTextStatus, Ampel.Gelb);
        }
        if (halt.Art == HaltArt.Programmfehler)
        {
            return (ProgrammfehlerText, Ampel.Rot);
        }
        if (SummenproblemImNeuenLayout(_ansicht))
        {
            return ("Neues Layout · Positionen und Summe passen nicht zusammen – bitte unter „Layout bearbeiten“ prüfen", Ampel.Rot);
        }
        if (LayoutNichtLesbar(_ansicht))
        {
            return (NichtLesbarText, Ampel.Gelb);
        }
        // Without a cause, the reasoning stands alone; the light comes from the red check.
        if (stopp)
        {
            return (anlass == null ? begruendet : anlass + " · " + begruendet, rot ? Ampel.Rot : Ampel.Gelb);
        }
        if (halt.MitFremdenKennungen)
        {
            return (anlass + " – bitte „Keine E-Rechnung“ oder „Ist doch unser Beleg“ wählen", Ampel.Rot);
        }
        // Stays yellow until both the header and the positions have been compared.
        if (haken)
        {
            var nochVergleichen = !_lage.KopfVerglichen || !_lage.PositionenVerglichen;
            return (anlass + (nochVergleichen
                    ? " · alles erkannt – " + begruendet
                    : " · verglichen – Bereit – bitte prüfen und erstellen"),
                nochVergleichen ? Ampel.Gelb : Ampel.Gruen);
        }
        // A ready or waiting halt with read fields counts as ready.
        if ((halt.Art is HaltArt.Bereit or HaltArt.WartetAufFreigabe) && _ansicht.Felder.Count > 0)
        {
            return ("Bereit – bitte prüfen und erstellen · alles erkannt", Ampel.Gruen);
        }
        if (anlass != null)
        {
            return (anlass + (_ansicht.Felder.Count == 0
                ? " · keine Werte erkannt"
                : " · alles erkannt"), Ampel.Gelb);
        }
        // A reason text is shortened to its first sentence of at most 110 characters.
        if (!string.IsNullOrWhiteSpace(_ansicht.Grund))
        {
            return (ErsterSatz(_ansicht.Grund, 110), Ampel.Gelb);
        }
        // Only reached when no earlier case applied and no fields were read.
        if (_ansicht.Felder.Count == 0)
        {
            return ("Nichts gelesen – „E-Rechnung erstellen“ prüft den Beleg neu", Ampel.Gelb);
        }
        return ("Bereit – bitte prüfen und erstellen · alles erkannt", Ampel.Gruen);
    }

    /// <summary>
    /// Die Punkte der Infobox in ihrer Reihenfolge; offene sind nummeriert.
    /// </summary>
    public IReadOnlyList<KlaerPunkt> ZuKlaeren { get; }

    /// <summary>
    /// Anzahl der offenen Punkte.
    /// </summary>
    public int OffenZahl => ZuKlaeren.Count(p => p.Offen);
}
