/*
 * Builds the left-hand position list and drives the creation of new positions. The list is rebuilt
 * from several sources: positions, skipped lines, missing lines and at most one draft. Surcharge
 * rows go into ZuschlagZeilen instead of the main list. A draft starts from the menu, from a frame
 * drawn on the page, or from a skipped line, and is held in _entwurfZeile. FuegeEntwurfEin places
 * the draft, VerwerfeEntwurf removes it, and EntwurfUebernehmen sends the entered values to the
 * service and reloads. The static helpers at the end compare two PruefAnsicht states and name what
 * changed beyond the fields the user's own inputs cover.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ElreTro.Betrieb;
using ElreTro.Extraction;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels;

/// <summary>Das Prüf-Fenster: alles vorbereitet, die Hoheit liegt beim Nutzer.</summary>
public sealed partial class PruefViewModel : ViewModelBasis
{
    /// <summary>
    /// Abdeckung zwischen zwei Randlinien: der nicht erkannte Rest der Seite.
    /// </summary>
    private MarkierungsRahmen Abgedunkelt(int seite, double von, double bis) =>
        new(new Markierung(seite, 0, von, SeitenBreite, bis - von), SeitenHoehe, "#111827", string.Empty, false, false, false)
        {
            Dicke = new Avalonia.Thickness(0),
            Fuellung = Farbe("#111827", 0.28),
        };

    /// <summary>Hilfetext der Randlinien-Griffe.</summary>
    private string RandTipp(TabellenGriffArt art)
    {
        // The head text names the remembered start text if there is one; the end text at the next
        // step does the same for the remembered page end.
        var kopf = Raender.FolgeAnfang is { } k ? $"Gemerkt: Anfang nach „{k}“ auf allen Folgeseiten."
            : "Ohne gemerkten Text: unter dem Seitenkopf.";
        var ende = Raender.SeitenEnde is { } e ? $"Gemerkt: Ende vor „{e}“ auf jeder Seite."
            : "Ohne gemerkten Text: bis zum Seitenende.";
        // The default arm covers every grip kind not named above and treats it as the end on the
        // current page. Both end tooltips add the footer note only while FusszeileOben is set.
        return art switch
        {
            TabellenGriffArt.Oben => "Tabellenanfang – nach oben/unten ziehen",
            TabellenGriffArt.Unten => "Tabellenende – nach oben/unten ziehen"
                + (Raender.FusszeileOben is not null ? " Die Fußzeile wird auf allen Seiten nie gelesen." : string.Empty),
            TabellenGriffArt.FolgeAnfang => "Anfang auf dieser Seite – nach oben/unten ziehen. " + kopf,
            _ => "Ende auf dieser Seite – nach oben/unten ziehen. " + ende
                 + (Raender.FusszeileOben is not null ? " Die Fußzeile wird auf allen Seiten nie gelesen." : string.Empty),
        };
    }

    // --------------------------------------------------------------------- Positionsliste
    /// <summary>Die Positionsliste links: Positionen, übergangene und fehlende Zeilen sowie der Entwurf.</summary>
    public ObservableCollection<object> Positionsliste { get; } = [];

    /// <summary>Menütitel einer Tabellenanpassung.</summary>
    private static string TabellenAnpassungAnzeige(string name) => TabellenAnpassung.Anzeige(name);

    /// <summary>Gibt es gerade eine unvollständige Position zum Eintragen?</summary>
    public bool HatEntwurf => _entwurfZeile is not null;

    /// <summary>Setzt die ganze Liste wieder aus ihren Quellen zusammen: der Entwurf steht an seinem Platz, nie ganz oben.</summary>
    private void BaueListe()
    {
        // Both lists are rebuilt from scratch; ZuschlagZeilen is refilled inside the position loop
        // below.
        Positionsliste.Clear();
        ZuschlagZeilen.Clear();
        // ToList keeps one wrapper per skipped line, so the Contains check further down compares
        // against the objects actually added rather than freshly built ones.
        var uebergangene = _ansicht.UebergangeneZeilen.Select(z => new UebergangeneZeileAnzeige(z, this)).ToList();
        // vor der ersten Position anfügen – so steht sie ganz oben in der Liste
        foreach (var zeile in uebergangene.Where(u => u.Zeile.NachNummer == 0))
        {
            Positionsliste.Add(zeile);
        }

        foreach (var zeile in Positionen)
        {
            // Rows whose correction is a surcharge leave the main list entirely and get no skipped
            // lines beneath them.
            if (zeile.Korrektur?.Aktion == PositionsKorrekturAktion.Zuschlag)
            {
                // Zu- und Abschläge stehen in einer eigenen Liste
                ZuschlagZeilen.Add(zeile);
                continue;
            }

            Positionsliste.Add(zeile);
            // A skipped line with NachNummer 3 lands directly under position 3; new positions
            // never collect skipped lines.
            if (!zeile.IstNeu)
            {
                // unter ihrer Position; eine neue Position bekommt keine übergangenen Zeilen
                foreach (var zeilenAnfang in uebergangene.Where(u => u.Zeile.NachNummer == zeile.Position.Nummer))
                {
                    Positionsliste.Add(zeilenAnfang);
                }
            }
        }

        // was keiner Position zugeordnet wurde: unten anhängen
        foreach (var rest in uebergangene.Where(u => !Positionsliste.Contains(u)))
        {
            // Catches skipped lines whose NachNummer matches no listed non-new position, e.g.
            // NachNummer 7 when only positions 1 to 5 exist.
            Positionsliste.Add(rest);
        }

        // Each missing line goes after the last non-draft position, in list order, whose first
        // location is on an earlier page, or on the same page with a Y greater than the frame's Y.
        // If none qualifies it goes to index 0. Example: for a frame on page 2 at Y 300, a
        // position on page 2 at Y 500 qualifies, while one at Y 200 does not.
        foreach (var luecke in Layoutwerkzeuge.FehlendeZeilen.Select(f => new FehlendeZeileAnzeige(f, Layoutwerkzeuge, HatLesarten)))
        {
            // hinter der letzten Position, die auf einer früheren Seite oder auf derselben Seite darüber steht
            var rahmen = luecke.Zeile.Rahmen;
            var vorher = Positionsliste.OfType<PositionsZeileAnzeige>().LastOrDefault(p =>
                p.IstEntwurf == false && p.Position.Stellen.Count > 0
                && (p.Position.Stellen[0].Seite < rahmen.Seite || (p.Position.Stellen[0].Seite == rahmen.Seite && p.Position.Stellen[0].Y > rahmen.Y)));
            Positionsliste.Insert(vorher is null ? 0 : Positionsliste.IndexOf(vorher) + 1, luecke);
        }

        // The draft is placed last so its anchor position is already in the list.
        if (_entwurfZeile is not null)
        {
            FuegeEntwurfEin(_entwurfZeile);
        }

        KlappeWeggelasseneEin();
    }

    /// <summary>Der Entwurf steht an seinem Platz: unter der Position, hinter der er eingefügt wird – oder in einer eigenen Liste (Zuschläge).</summary>
    private void FuegeEntwurfEin(PositionsZeileAnzeige entwurf)
    {
        // A surcharge draft never enters the main list; HatZuschlagZeilen is raised because that
        // list just gained a row.
        if (entwurf.Entwurf.Art == NeuePositionArt.Zuschlag)
        {
            ZuschlagZeilen.Add(entwurf);
            Melde(nameof(HatZuschlagZeilen));
            return;
        }

        var nach = entwurf.Entwurf.NachNummer;
        // A negative number means before the first non-draft position; with no such position the
        // draft goes to index 0.
        if (nach < 0)
        {
            // vor der ersten Position einfügen
            var erste = Positionsliste.OfType<PositionsZeileAnzeige>().FirstOrDefault(p => !p.IstEntwurf);
            Positionsliste.Insert(erste is null ? 0 : Positionsliste.IndexOf(erste), entwurf);
            return;
        }

        // The anchor is the non-draft position with that number; when none exists the draft is
        // appended at the end.
        var anker = Positionsliste.OfType<PositionsZeileAnzeige>().FirstOrDefault(p => !p.IstEntwurf && p.Position.Nummer == nach);
        Positionsliste.Insert(anker is null ? Positionsliste.Count : Positionsliste.IndexOf(anker) + 1, entwurf);
    }

    /// <summary>Das Menü zum Anlegen einer neuen Position.</summary>
    public System.Collections.Generic.IReadOnlyList<TabellenMenuePunkt> NeuePositionMenue() =>
    [
        new("Neue Position: Rahmen um die Position im Beleg ziehen – oder leer anlegen (Nur dieser Beleg)"),
        new("Rahmen im Beleg ziehen", BeginneRahmenModus),
        new("Leere Position", () => BeginneEntwurf(NeuePositionArt.Leer)),
        new(WaehlbarePosition is null ? "Kopie der gewählten Position (zuerst eine Position wählen)"
                 : $"Kopie von Position {WaehlbarePosition.Position.Nummer}",
            () => BeginneEntwurf(NeuePositionArt.Kopie)),
        new("Rabatt/Zuschlag (ohne Menge)", () => BeginneEntwurf(NeuePositionArt.Zuschlag)),
    ];

    /// <summary>Die aktive Position (eine unvollständige zählt nicht).</summary>
    private PositionsZeileAnzeige? WaehlbarePosition => PositionsAuswahl is { IstEntwurf: false } wahl ? wahl : null;

    // --------------------------------------------------------------------- Rahmen im Beleg ziehen

    /// <summary>Ist das Ziehen eines Rahmens um eine neue Position aktiv?</summary>
    public bool PositionRahmenAktiv
    {
        // Setze returns false when the value is unchanged, and then no dependent property is
        // announced.
        get => _positionRahmenAktiv;
        private set
        {
            if (!Setze(ref _positionRahmenAktiv, value))
            {
                return;
            }

            // BelegHinweis and RahmenModus both derive from this flag, so they are announced on
            // every real change.
            Melde(nameof(BelegHinweis));
            Melde(nameof(RahmenModus));
        }
    }

    /// <summary>Ist irgendeine Ziehflächen-Aufgabe wach – die Seite hält dann die Maus nicht für sich.</summary>
    public bool RahmenModus => PositionRahmenAktiv || Sperrbereiche.SperrRahmenAktiv;

    /// <summary>Startet das Ziehen eines Rahmens um die ganze Position.</summary>
    private void BeginneRahmenModus()
    {
        // With a draft present the selection is cleared before the frame tool starts.
        if (_entwurfZeile is not null)
        {
            PositionsAuswahl = null;
        }

        // zwei Rahmenwerkzeuge nebeneinander würden sich um die Maus beißen
        Sperrbereiche.SperrRahmenAbbrechen();
        PositionRahmenAktiv = true;
        Reiter = 0;
        Meldung = "Rahmen im Beleg um die ganze Position ziehen (Esc bricht ab).";
        MeldungIstFehler = false;
    }

    /// <summary>Bricht das Rahmenziehen wieder ab.</summary>
    public void PositionRahmenAbbrechen()
    {
        // Calling this while no frame is being drawn leaves the message untouched.
        if (!PositionRahmenAktiv)
        {
            return;
        }

        PositionRahmenAktiv = false;
        Meldung = string.Empty;
    }

    /// <summary>Der gezogene Rahmen wird zur Grundlage der Vorbelegung.</summary>
    private void PositionAusRahmen(double x1, double y1, double x2, double y2)
    {
        // Document and page are copied into locals, so the work handed to Starte does not read the
        // properties again.
        var beleg = Beleg;
        var seite = Seite;
        Starte(() => _dienst.PositionAusRahmen(beleg, seite, x1, y1, x2, y2), (PositionsVorschlag? vorschlag) =>
        {
            // With no proposal the tool stays on and an error message asks for a new frame.
            if (vorschlag is null)
            {
                Meldung = "Im Rahmen steht kein Text – bitte den Rahmen um die Zeile der Position ziehen.";
                MeldungIstFehler = true;
                return; // das Werkzeug bleibt aktiv, der Rahmen kann neu ansetzen
            }

            // Only a successful proposal ends the tool and opens an empty-kind draft filled from
            // the frame.
            PositionRahmenAktiv = false;
            BeginneEntwurf(NeuePositionArt.Leer, vorschlag);
        });
    }

    /// <summary>Legt eine Position zum Ergänzen an.</summary>
    private void BeginneEntwurf(NeuePositionArt art, PositionsVorschlag? vorschlag = null, int? nachNummer = null)
    {
        // When this check returns true, nothing is started.
        if (FragtWegenTabellenAenderung())
        {
            return;
        }

        PositionRahmenAktiv = false;
        // The reference row is chosen as follows. With an explicit number, it is that position, or
        // else the first position that can be moved. Otherwise it is the selected non-draft
        // position. If the selection is a draft, it is the position that draft sits behind.
        var bezug = nachNummer is { } fest
            ? Positionen.FirstOrDefault(p => p.Position.Nummer == fest) ?? Positionen.FirstOrDefault(p => p.KannVerschieben)
            : WaehlbarePosition
              ?? (PositionsAuswahl?.Entwurf is { } versetzt
                  ? Positionen.FirstOrDefault(p => p.Position.Nummer == versetzt.NachNummer)
                  : null);
        // The copy check runs before any existing draft is discarded, so a refused copy keeps the
        // current draft.
        if (art == NeuePositionArt.Kopie && WaehlbarePosition is null)
        {
            Meldung = "Zum Kopieren bitte zuerst eine Position in der Liste wählen.";
            MeldungIstFehler = true;
            return;
        }

        // At most one draft exists; starting another one first discards the old one.
        if (_entwurfZeile is not null)
        {
            VerwerfeEntwurf(_entwurfZeile); // immer nur ein Entwurf
        }

        // The proposal's number wins, then the explicit number, then the reference row's number,
        // else 0. Example: no proposal, no explicit number and position 4 selected gives 4.
        var nach = vorschlag?.NachNummer ?? nachNummer ?? bezug?.Position.Nummer ?? 0; // ohne Bezug ganz vorn
        // mit Vorschlag: die Position, hinter der der Rahmen liegt
        if (vorschlag is not null)
        {
            // With a frame proposal, the reference row is resolved again from the number the frame
            // lies behind.
            bezug = Positionen.FirstOrDefault(p => p.Position.Nummer == nach);
        }

        // The template supplies the tax rate; without a reference it is the last position without
        // a correction, and with no such position the rate stays null.
        var vorlage = bezug ?? Positionen.LastOrDefault(p => p.Korrektur is null); // mit Bezug dessen Steuersatz, sonst der letzten Position
        var steuersatz = vorlage?.Position.Steuersatz;
        var vorschlagFundstelle = vorschlag?.Rahmen;
        // A copy takes the selected record and resets its number, id, locations and printed
        // number, with origin Neu, so it is stored as a new position. The surcharge and empty
        // variants both start at number 0 with origin Neu; the surcharge carries the label
        // "Rabatt/Zuschlag", the empty one the text "Stk".
        PruefPosition werte = art switch
        {
            NeuePositionArt.Kopie => bezug!.Position with
            {
                Nummer = 0, Id = string.Empty, Herkunft = PositionsHerkunft.Neu, Stellen = null, Stelle = null, GedrucktNr = string.Empty,
            },
            NeuePositionArt.Zuschlag => new PruefPosition(0, string.Empty, "Rabatt/Zuschlag", string.Empty, 1m, 0m, null, null,
                    string.Empty, string.Empty, steuersatz, string.Empty, PositionsHerkunft.Neu),
            _ => new PruefPosition(0, string.Empty, string.Empty, string.Empty, 1m, 0m, null, null, string.Empty, "Stk", steuersatz, string.Empty, PositionsHerkunft.Neu),
        };
        // PositionsEntwurf carries the kind, insert number, frame location and printed number that
        // EntwurfUebernehmen later passes to the service.
        _entwurfZeile = new PositionsZeileAnzeige(werte, null, false)
        {
            Pruefung = this,
            Entwurf = new PositionsEntwurf(art, nach, vorschlagFundstelle, vorschlag?.Gedruckt ?? string.Empty),
        };
        // The draft is placed and selected before any proposal values are copied in.
        FuegeEntwurfEin(_entwurfZeile);
        Melde(nameof(HatEntwurf));
        PositionsAuswahl = _entwurfZeile;
        if (vorschlag is not null)
        {
            // der Rahmen trägt seine Werte schon: kein Handgriff mehr nötig
            UebernimmVorschlag(vorschlag);
        }

        Meldung = vorschlag is not null
            ? $"{vorschlag.Hinweis} Erst „Übernehmen“ legt die Position an (Nur dieser Beleg)."
            : art == NeuePositionArt.Zuschlag
            ? "Rabatt/Zuschlag: Bezeichnung und Betrag eintragen, dann „Übernehmen“ - bis dahin ist nichts gespeichert."
            : "Neue Position: Werte eintragen, dann „Übernehmen“ - bis dahin ist nichts gespeichert (Nur dieser Beleg).";
        MeldungIstFehler = false;
    }

    /// <summary>Übernimmt erkannte Positionswerte aus einem gezogenen Rahmen in den Eintrag.</summary>
    private void UebernimmVorschlag(PositionsVorschlag vorschlag)
    {
        // Fields missing from the proposal keep their current values.
        var felder = vorschlag.Felder;
        // _kartePflegt stays true only while the proposal values are assigned, and is cleared
        // before MarkiereBetragAusRahmen runs.
        _kartePflegt = true;
        if (felder.TryGetValue("Bezeichnung", out var bez))
        {
            PositionWerteBezeichnung = bez;
        }

        if (felder.TryGetValue("Beschreibung", out var beschreibung))
        {
            PositionWerteBeschreibung = beschreibung;
        }

        if (felder.TryGetValue("ArtikelNummer", out var nr))
        {
            PositionWerteArtikelNummer = nr;
        }

        if (felder.TryGetValue("Menge", out var menge))
        {
            PositionWerteMenge = menge;
        }

        if (felder.TryGetValue("Einheit", out var einheit))
        {
            PositionWerteEinheit = einheit;
        }

        if (felder.TryGetValue("Einzelpreis", out var preis))
        {
            PositionWerteEinzelpreis = preis;
        }

        if (felder.TryGetValue("Rabatt", out var rabatt))
        {
            PositionWerteRabatt = rabatt;
        }

        if (felder.TryGetValue("Steuersatz", out var ust))
        {
            PositionWerteSteuersatz = ust;
        }

        // ohne erkannten Betrag steht 0,00
        PositionWerteBetrag = felder.TryGetValue("Betrag", out var betrag) ? betrag : "0,00";
        // The amount is always set, so the mark below records whether it came from the frame or
        // from the "0,00" default.
        _kartePflegt = false;
        MarkiereBetragAusRahmen(felder.ContainsKey("Betrag"));
        PositionMehrOffen = HatMehrWerte(_entwurfZeile);
    }

    private void VerwerfeEntwurf(PositionsZeileAnzeige entwurf)
    {
        // Removal is tried on both lists, since a surcharge draft lives only in ZuschlagZeilen.
        Positionsliste.Remove(entwurf);
        if (ZuschlagZeilen.Remove(entwurf))
        {
            Melde(nameof(HatZuschlagZeilen));
        }

        // _entwurfZeile and HatEntwurf change only when this instance is the current draft.
        if (ReferenceEquals(_entwurfZeile, entwurf))
        {
            _entwurfZeile = null;
            Melde(nameof(HatEntwurf));
        }

        // If this row is open for editing, the edit is cancelled as well.
        if (ReferenceEquals(_positionBearbeiten, entwurf))
        {
            PositionWerteAbbrechen();
        }
    }

    /// <summary>Übernimmt die eingetragenen Werte.</summary>
    private void EntwurfUebernehmen(PositionsZeileAnzeige zeile)
    {
        // Only valid for a draft row; a row without Entwurf throws here.
        var entwurf = zeile.Entwurf!;
        var beleg = Beleg;
        // The nine values are read from the edit properties at the moment of accepting, not from
        // the draft record.
        var felder = new System.Collections.Generic.Dictionary<string, string>
        {
            ["Bezeichnung"] = PositionWerteBezeichnung,
            ["Beschreibung"] = PositionWerteBeschreibung,
            ["ArtikelNummer"] = PositionWerteArtikelNummer,
            ["Menge"] = PositionWerteMenge,
            ["Einheit"] = PositionWerteEinheit,
            ["Einzelpreis"] = PositionWerteEinzelpreis,
            ["Rabatt"] = PositionWerteRabatt,
            ["Steuersatz"] = PositionWerteSteuersatz,
            ["Betrag"] = PositionWerteBetrag,
        };
        // An empty tax kind leaves the Steuerkategorie key out entirely.
        if (SteuerartWert.Length > 0)
        {
            // die Steuerkategorie nur mitgeben, wenn eine gewählt ist
            felder["Steuerkategorie"] = SteuerartWert;
        }
        // The service answers with an error text or null; on null the view reloads with a success
        // message matching the kind.
        Starte(() => ((ISteuerUndSummenQuelle)_dienst).LegePositionMitWerten(beleg, entwurf.NachNummer, entwurf.Art, felder, entwurf.Fundstelle, entwurf.Gedruckt), (fehler) =>
        {
            if (fehler is not null)
            {
                Meldung = fehler;
                MeldungIstFehler = true;
                return;
            }

            LadeNeuOhneFeld(entwurf.Art == NeuePositionArt.Zuschlag ? "Rabatt/Zuschlag angelegt (Nur dieser Beleg)."
                : "Position angelegt (Nur dieser Beleg).");
        });
    }

    // --------------------------------------------------------------------- übergangene Zeilen

    /// <summary>Ein Klick auf eine Zeile zeigt sie auf der Seite.</summary>
    internal void ZeigeUebergangene(UebergangeneZeileAnzeige zeile)
    {
        // Besides showing the row, the page jumps to the line's page and the hover points at it.
        ZeigeWeggelassene(zeile);
        Seite = zeile.Zeile.Rahmen.Seite;
        Hover = zeile;
        // eigener Verweis neben dem Hover
        _uebergangeneGezeigt = zeile;
        Melde(nameof(UebergangeneGezeigt));
    }

    /// <summary>Die zuletzt gezeigte übergangene Zeile.</summary>
    public UebergangeneZeileAnzeige? UebergangeneGezeigt => _uebergangeneGezeigt;

    /// <summary>Die Zeile wird als Position eingetragen.</summary>
    internal void UebernimmUebergangene(UebergangeneZeileAnzeige zeile)
    {
        // When this check returns true, nothing is sent.
        if (FragtWegenTabellenAenderung())
        {
            return;
        }

        // The service finds the line by document, page and top Y; the number is kept only for the
        // message.
        var beleg = Beleg;
        var seite = zeile.Zeile.Rahmen.Seite;
        var oben = zeile.Zeile.Rahmen.Y;
        var nummer = zeile.Zeile.Nummer;
        Starte(() => _dienst.UebernimmUebergangene(beleg, seite, oben), (fehler) =>
        {
            // A reply starting with "GESPEICHERT|" counts as success, just like null; any other
            // text is shown as an error.
            if (fehler is not null && !fehler.StartsWith("GESPEICHERT|", StringComparison.Ordinal))
            {
                Meldung = fehler;
                MeldungIstFehler = true;
                return;
            }

            // Example: the reply "GESPEICHERT|Text" yields the success message with " Text"
            // appended.
            LadeNeuOhneFeld($"Position {nummer} übernommen (Betrag 0,00 €) – gilt für diesen Beleg; fürs Layout unter „Fürs Layout merken“.{WiederholtHinweis(fehler)}");
        });
    }

    /// <summary>Der Hinweis einer Speichermeldung, ohne die Kennung.</summary>
    private static string WiederholtHinweis(string? antwort) => antwort is not null
        && antwort.StartsWith("GESPEICHERT|", StringComparison.Ordinal)
        ? " " + antwort["GESPEICHERT|".Length..] : string.Empty;

    // --------------------------------------------------------------------- Änderung übernehmen

    /// <summary>Gleicher Stand: Grund, Felder, Zu- und Abschläge und Positionen stimmen überein.</summary>
    internal static bool GleicherStand(PruefAnsicht a, PruefAnsicht b) =>
        a.Grund == b.Grund && FelderText(a) == FelderText(b) && ZuAbText(a) == ZuAbText(b)
        && PositionenText(a) == PositionenText(b);

    /// <summary>
    /// Die Angaben, die sich geändert haben, ohne die von den eigenen Eingaben gedeckten Felder.
    /// </summary>
    internal static IReadOnlyList<string> AenderungenDurchEingaben(PruefAnsicht vorher, PruefAnsicht nachher, IEnumerable<string> eingaben)
    {
        // Keys the user's own inputs cover, expanded through FelderDerEingabe and compared
        // case-insensitively.
        var erlaubt = new HashSet<string>(eingaben.SelectMany(FelderDerEingabe), StringComparer.OrdinalIgnoreCase);
        // Old fields keyed with occurrence numbers, so repeated keys pair up in order rather than
        // overwriting each other.
        var alt = MitFolge(vorher.Felder).ToDictionary(static x => x.Schluessel, static x => x.Feld, StringComparer.OrdinalIgnoreCase);
        var geaendert = new List<string>();
        foreach (var (schluessel, feld) in MitFolge(nachher.Felder))
        {
            // Each new field removes its old counterpart; what remains in alt afterwards has
            // disappeared.
            alt.Remove(schluessel, out var frueher);
            // The value is the same and the field is now green, or its colour and hint did not
            // change either: not a change.
            if (frueher is not null && frueher.Wert == feld.Wert && (feld.Ampel == Ampel.Gruen
                || (frueher.Ampel == feld.Ampel && frueher.Hinweis == feld.Hinweis)))
            {
                continue;
            }

            // A covered field that turned green from missing, blank or yellow is the user's own
            // entry.
            if (erlaubt.Contains(feld.Schluessel) && feld.Ampel == Ampel.Gruen && (frueher is null || string.IsNullOrWhiteSpace(frueher.Wert) || frueher.Ampel == Ampel.Gelb))
            {
                continue; // die eigene Eingabe ist keine Änderung
            }

            geaendert.Add(feld.Bezeichnung);
        }

        // Vanished fields count as changes unless an input covers them.
        geaendert.AddRange(alt.Values.Where(a => !erlaubt.Contains(a.Schluessel)).Select(static a => a.Bezeichnung));
        if (ZuAbText(vorher) != ZuAbText(nachher))
        {
            geaendert.Add("Zu- und Abschläge");
        }

        if (PositionenText(vorher) != PositionenText(nachher))
        {
            geaendert.Add("Positionen");
        }

        // The warning lists must match element by element and in order.
        if (!vorher.PlausibilitaetsWarnungen.SequenceEqual(nachher.PlausibilitaetsWarnungen))
        {
            geaendert.Add("Hinweise zu den Positionen");
        }

        // Distinct removes labels that appear more than once, e.g. two changed fields with the
        // same label.
        return geaendert.Distinct().ToList();
    }

    private static IEnumerable<(string Schluessel, PruefFeld Feld)> MitFolge(IEnumerable<PruefFeld> felder)
    {
        // Counts each key case-insensitively: the first "Datum" stays "Datum", the second becomes
        // "Datum#2".
        var zaehler = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var feld in felder)
        {
            var lfd = zaehler[feld.Schluessel] = zaehler.GetValueOrDefault(feld.Schluessel) + 1;
            // The invariant culture keeps the suffix digits independent of the UI culture.
            yield return (lfd == 1 ? feld.Schluessel : feld.Schluessel + "#" + lfd.ToString(System.Globalization.CultureInfo.InvariantCulture), feld);
        }
    }

    /// <summary>Die Feld-Schlüssel, die eine Eingabe abdeckt.</summary>
    private static IEnumerable<string> FelderDerEingabe(string eingabe) => eingabe switch
    {
        "Leistungsdatum" => ["LieferDatum"],
        "LeitwegId" => ["LeitwegId", "KundenLeitwegId"],
        "MandatsReferenz" or "KundenIban" => [eingabe, "Zahlungsart"],
        _ => [eingabe],
    };

    /// <summary>
    /// One key=value line per field in list order, so a reordering also counts as a difference.
    /// </summary>
    private static string FelderText(PruefAnsicht x) => string.Join("\n", x.Felder.Select(static f => f.Schluessel + "=" + f.Wert));
    /// <summary>
    /// The amounts are formatted with the invariant culture, so the comparison text does not depend
    /// on the UI culture.
    /// </summary>
    private static string ZuAbText(PruefAnsicht x) => string.Join("\n", x.ZuUndAbschlaege.Select(static z => z.Item1 + "=" + z.Item2.ToString(System.Globalization.CultureInfo.InvariantCulture)));
}
