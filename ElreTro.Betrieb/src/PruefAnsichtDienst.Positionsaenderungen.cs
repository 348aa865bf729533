using System.Globalization;
using System.Text;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Der Antrieb des Prüffensters: Was der Prüfer an den Positionen eines wartenden
/// Belegs ändert, wird als <see cref="PositionsAenderung"/> neben der PDF-Datei
/// abgelegt (<see cref="BelegKorrekturen"/>); der ausgelesene Beleg selbst bleibt,
/// wie er ist. Dazu die Prüfung der erzeugten E-Rechnung mit den offiziellen
/// Prüfregeln.
/// </summary>
public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle,
    ISperrbereichQuelle, ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle,
    IGedruckteSpaltenQuelle, ILesartenQuelle, IZuKlaerenQuelle, INachbauQuelle
{
    /// <summary>
    /// Zwei Positionen haben dieselbe Steuer, wenn Steuersatz und Steuerart
    /// übereinstimmen.
    /// </summary>
    public static bool GleicheSteuer(PruefPosition a, PruefPosition b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);
        return a.Steuersatz == b.Steuersatz && a.Steuerkategorie == b.Steuerkategorie;
    }

    /// <summary>
    /// Nimmt die Positionen <paramref name="ids"/> in die Position
    /// <paramref name="zuId"/> auf, mit <paramref name="vorn"/> an deren Anfang.
    /// Liefert einen Fehlertext oder <c>null</c>.
    /// </summary>
    public string NimmZurPosition(WartenderBeleg beleg,
        IReadOnlyCollection<string> ids, string zuId, bool vorn)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var ansicht = Erzeuge(beleg);
        // All ids and the target are checked against one view before anything is stored, so a
        // stale selection writes no change at all.
        if (PositionMitId(ansicht, zuId) == null
            || ids.Any(i => PositionMitId(ansicht, i) == null))
        {
            return PositionNichtMehrDa;
        }
        // Each id becomes its own stored merge change, applied in the order of the collection; an
        // error stops the loop, and the changes already stored remain.
        foreach (var id in ids)
        {
            // The display text is taken from the view built before the loop, so it describes the
            // line as it stood before any merge of this call.
            var ich = AnzeigeVon(PositionMitId(ansicht, id));
            var fehler = WendePositionsAenderung(beleg, new PositionsAenderung
            {
                Operation = PositionsOperation.FuehreZusammen,
                Id = id,
                Zu = zuId,
                Art = vorn ? "Vorn" : null,
                Anzeige = ich,
            });
            if (fehler != null)
            {
                return fehler;
            }
        }
        return null;
    }

    /// <summary>
    /// Lässt die Positionen <paramref name="ids"/> weg. Liefert den ersten
    /// Fehlertext oder <c>null</c>.
    /// </summary>
    public string LassePositionenWeg(WartenderBeleg beleg,
        IReadOnlyCollection<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        var ansicht = Erzeuge(beleg);
        if (ids.Any(i => PositionMitId(ansicht, i) == null))
        {
            return PositionNichtMehrDa;
        }
        // Select is lazy and FirstOrDefault stops at the first error text, so the ids after a
        // failing one are not applied; the ones before it stay stored.
        return ids.Select(id => WendePositionsAenderung(beleg, new PositionsAenderung
        {
            Operation = PositionsOperation.Loesche,
            Id = id,
            Anzeige = AnzeigeVon(PositionMitId(ansicht, id)),
        })).FirstOrDefault(f => f != null);
    }

    /// <summary>
    /// Nimmt die Änderung <paramref name="nr"/> zurück und danach, solange sich
    /// etwas tut, die Änderungen, die von ihr abhingen.
    /// </summary>
    public void NimmPositionsAenderungZurueck(WartenderBeleg beleg, string nr)
    {
        // The ids made by changes before the removal, so the later passes know which ids are gone.
        var bisherige = BelegKorrekturen.LadePositionsAenderungen(beleg.PdfPfad);
        var bisher = bisherige
            .Where(a => a.Operation is PositionsOperation.FuehreZusammen or PositionsOperation.LegeAn)
            .Select(a => a.Id)
            .Concat(bisherige
                .Where(a => a.Operation == PositionsOperation.AlsLangtext && a.Id2 != null)
                .Select(a => a.Id2))
            .ToHashSet(StringComparer.Ordinal);
        // Stops right away when no change has that number, so unknown or already removed numbers
        // touch nothing else.
        if (BelegKorrekturen.EntfernePositionsAenderungen(beleg.PdfPfad, a => a.Nr == nr) == 0)
        {
            return;
        }
        HashSet<string> vorhanden;
        // Each pass collects the ids still made by a FuehreZusammen or LegeAn change or named as Id2
        // of an AlsLangtext change, then removes every SetzeWert or AlsLangtext change whose Id was
        // made before but is no longer among them. The loop repeats as long as something was
        // removed, because one removal can leave further changes depending on ids that are gone.
        do
        {
            var aenderungen = BelegKorrekturen.LadePositionsAenderungen(beleg.PdfPfad);
            vorhanden = aenderungen
                .Where(a => a.Operation is PositionsOperation.FuehreZusammen or PositionsOperation.LegeAn)
                .Select(a => a.Id)
                .Concat(aenderungen
                    .Where(a => a.Operation == PositionsOperation.AlsLangtext && a.Id2 != null)
                    .Select(a => a.Id2))
                .ToHashSet(StringComparer.Ordinal);
        } while (BelegKorrekturen.EntfernePositionsAenderungen(
            beleg.PdfPfad,
            a => a.Operation is PositionsOperation.SetzeWert or PositionsOperation.AlsLangtext
                && a.Id is { } was && bisher.Contains(was) && !vorhanden.Contains(was)) > 0);
    }

    /// <summary>
    /// Verschiebt Position <paramref name="nummer"/> hinter Position
    /// <paramref name="nachNummer"/>; <c>0</c> = an den Anfang.
    /// Liefert einen Fehlertext oder <c>null</c>.
    /// </summary>
    public string VerschiebePosition(WartenderBeleg beleg, int nummer, int nachNummer)
    {
        var a = Erzeuge(beleg);
        var position = PositionNr(a, nummer);
        if (position is null)
        {
            return $"Position {nummer} gibt es nicht.";
        }
        string nach = null;
        // Zero or less means "to the start"; only a positive number has to name an existing line.
        if (nachNummer > 0
            && (nach = PositionNr(a, nachNummer)?.Id) is null)
        {
            return $"Position {nachNummer} gibt es nicht.";
        }
        return VerschiebePosition(beleg, position.Id, nach);
    }

    /// <summary>
    /// <inheritdoc cref="VerschiebePosition(WartenderBeleg, int, int)"/> – über die
    /// Kennungen; <paramref name="nachId"/> <c>null</c> = an den Anfang.
    /// </summary>
    public string VerschiebePosition(WartenderBeleg beleg, string id, string nachId)
    {
        var ansicht = Erzeuge(beleg);
        var position = PositionMitId(ansicht, id);
        if (position is null)
        {
            return PositionNichtMehrDa;
        }
        // Lines that come from the totals area are refused before any change is stored.
        if (position.Herkunft == PositionsHerkunft.Ersatz)
        {
            return "Die Position aus dem Summenbereich lässt sich nicht verschieben.";
        }
        PruefPosition nach = null;
        if (nachId != null && (nach = PositionMitId(ansicht, nachId)) is null)
        {
            return PositionNichtMehrDa;
        }
        // Both references come from the same view, so equality here means the caller named the
        // same line for both sides.
        if (nach == position)
        {
            return "Eine Position kann nicht hinter sich selbst stehen.";
        }
        // Moving a line behind the one it already follows stores nothing; with nach null this also
        // covers a line that is already first.
        var vorher = ansicht.Positionen.ToList().IndexOf(position);
        var istVorgaenger = vorher > 0
            ? ansicht.Positionen[vorher - 1].Id : null;
        if (istVorgaenger == nach?.Id)
        {
            return null;   // steht schon da
        }

        // The move is kept as a change beside the PDF; the read invoice itself stays as it is.
        BelegKorrekturen.FuegePositionsAenderungHinzu(
            beleg.PdfPfad,
            new PositionsAenderung
            {
                Operation = PositionsOperation.Verschiebe,
                Id = position.Id,
                Nach = nach?.Id,
                Anzeige = AnzeigeVon(position),
            });

        using (Protokoll.FuerProfil(beleg.ProfilName))
        {
            Protokoll.Info(
                $"Prüffenster: {AnzeigeVon(position)} verschoben " +
                $"(nur {Path.GetFileName(beleg.PdfPfad)}).");
        }
        return null;
    }

    /// <summary>
    /// Legt eine neue Position hinter Position <paramref name="nummer"/> an
    /// (0 = keine gewählt). Fehlertext, wenn es die Position nicht gibt.
    /// </summary>
    public string LegePositionAn(WartenderBeleg beleg, int nummer, NeuePositionArt art)
    {
        string vor = null;
        // Zero means no line chosen; only a positive number must map to an existing line.
        if (nummer > 0 && (vor = IdVon(beleg, nummer)) is null)
        {
            return $"Position {nummer} gibt es nicht.";
        }
        return LegePositionAn(beleg, vor, art);
    }

    /// <summary>
    /// Legt eine neue Position hinter der Position <paramref name="id"/> an
    /// (<c>null</c> = keine gewählt): leer, als Kopie der gewählten oder als
    /// Rabatt/Zuschlag.
    /// </summary>
    public string LegePositionAn(WartenderBeleg beleg, string id, NeuePositionArt art)
    {
        var ansicht = Erzeuge(beleg);
        // Numbers of lines that already carry a line action count as left out: a copy needs a
        // chosen line that is not among them, and a new line never lands behind one of them.
        var entfernt = ansicht.PositionsAktionen.Select(a => a.Nummer).ToHashSet();
        var gewaehlt = id != null ? PositionMitId(ansicht, id) : null;
        if (id != null && gewaehlt is null)
        {
            return PositionNichtMehrDa;
        }
        if (art is NeuePositionArt.Kopie
            && (gewaehlt is null || entfernt.Contains(gewaehlt.Nummer)))
        {
            return "Zum Kopieren bitte zuerst eine Position wählen.";
        }
        // Hinter die gewählte Position; ist keine gewählt oder ist sie weggelassen,
        // hinter die letzte übrige.
        var davor = gewaehlt is not null && !entfernt.Contains(gewaehlt.Nummer)
            ? gewaehlt
            : ansicht.Positionen.Where(p => !entfernt.Contains(p.Nummer)).LastOrDefault();
        // The new id is taken from the changes stored so far, so each added line gets its own id
        // among those stored.
        var neueId = PositionsAenderungen.NeueId(
            BelegKorrekturen.LadePositionsAenderungen(beleg.PdfPfad));

        // Invariant culture keeps the stored numbers free of the operator's locale, e.g. 19.5
        // rather than 19,5.
        string zahl(decimal x) => x.ToString(CultureInfo.InvariantCulture);
        var werte = new Dictionary<string, string>();
        string anzeige;
        switch (art)
        {
            case NeuePositionArt.Kopie:
                werte["Bezeichnung"] = gewaehlt!.Bezeichnung;
                werte["ArtikelNummer"] = gewaehlt.ArtikelNummer;
                // An empty or blank long text becomes the placeholder "(kein Langtext)".
                werte["Beschreibung"] = string.IsNullOrWhiteSpace(gewaehlt.Beschreibung)
                    ? "(kein Langtext)" : gewaehlt.Beschreibung;
                // Quantity and amount are copied as printed, through WieGedruckt, not as the raw
                // read values.
                werte["Menge"] = zahl(WieGedruckt(ansicht, gewaehlt.Menge));
                werte["Einheit"] = gewaehlt.Einheit;
                // A missing unit price is copied as 0 and a missing tax rate as 19, so the copy
                // always carries both values.
                werte["Einzelpreis"] = zahl(gewaehlt.Einzelpreis ?? 0m);
                werte["Steuersatz"] = zahl(gewaehlt.Steuersatz ?? 19m);
                werte["Betrag"] = zahl(WieGedruckt(ansicht, gewaehlt.Gesamt));
                anzeige = $"Kopie von {AnzeigeVon(gewaehlt)}";
                break;
            case NeuePositionArt.Zuschlag:
                werte["Bezeichnung"] = "Rabatt/Zuschlag";
                anzeige = "Rabatt/Zuschlag";
                break;
            default:
                anzeige = "Neue Position";
                break;
        }

        BelegKorrekturen.FuegePositionsAenderungHinzu(
            beleg.PdfPfad,
            new PositionsAenderung
            {
                Operation = PositionsOperation.LegeAn,
                Id = neueId,
                Nach = davor?.Id,
                Werte = werte,
                Anzeige = anzeige,
            });
        // A discount or surcharge line is stored as a LegeAn change followed by an AlsZuschlag change
        // for the same id; the LegeAn change is stored first.
        if (art == NeuePositionArt.Zuschlag)
        {
            BelegKorrekturen.FuegePositionsAenderungHinzu(
                beleg.PdfPfad,
                new PositionsAenderung
                {
                    Operation = PositionsOperation.AlsZuschlag,
                    Id = neueId,
                    Anzeige = anzeige,
                });
        }
        using (Protokoll.FuerProfil(beleg.ProfilName))
        {
            Protokoll.Info(
                $"Prüffenster: {anzeige} angelegt (nur {Path.GetFileName(beleg.PdfPfad)}).");
        }
        return null;
    }

    /// <summary>
    /// Setzt für die Positionen <paramref name="nummern"/> einen gemeinsamen
    /// Steuersatz. Liefert einen Fehlertext oder <c>null</c>.
    /// </summary>
    public string SetzeSteuersatzFuerPositionen(WartenderBeleg beleg,
        IReadOnlyCollection<int> nummern, string satz)
    {
        ArgumentNullException.ThrowIfNull(nummern);
        var ansicht = Erzeuge(beleg);
        var ids = new List<string>();
        // All numbers are turned into ids before anything is set, so an unknown number stops the
        // call with no change stored.
        foreach (var nummer in nummern)
        {
            var position = PositionNr(ansicht, nummer);
            if (position is null)
            {
                return $"Position {nummer} gibt es nicht.";
            }
            ids.Add(position.Id);
        }
        return SetzeSteuersatzFuerPositionen(beleg, ids, satz);
    }

    /// <summary>
    /// <inheritdoc cref="SetzeSteuersatzFuerPositionen(WartenderBeleg,
    /// IReadOnlyCollection{int}, string)"/> – über die Kennungen; Positionen, die den
    /// Satz schon haben, bleiben unberührt.
    /// </summary>
    public string SetzeSteuersatzFuerPositionen(WartenderBeleg beleg,
        IReadOnlyCollection<string> ids, string satz)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // The percent sign and surrounding space are dropped, so "19 %" and "19" both parse; a
        // null text becomes empty and fails the parse.
        var s = satz?.Replace("%", string.Empty).Trim() ?? string.Empty;
        // Rates outside 0 to 30 are refused, e.g. 35 is rejected and 7 or 19 pass.
        if (!RechnungsExtraktor.TryParseDezimal(s, out var prozent)
            || prozent is < 0m or > 30m)
        {
            return $"„{satz}“ ist kein Steuersatz (0 bis 30 %, z. B. 7 oder 19).";
        }
        if (ids.Count == 0)
        {
            return "Keine Position markiert.";
        }
        var ansicht = Erzeuge(beleg);
        var vorhanden = new List<PruefPosition>();
        // All ids are resolved first, so one stale id stores no change for any line.
        foreach (var id in ids)
        {
            var position = PositionMitId(ansicht, id);
            if (position is null)
            {
                return PositionNichtMehrDa;
            }
            vorhanden.Add(position);
        }
        var wert = prozent.ToString(CultureInfo.InvariantCulture);
        var gesetzt = 0;
        // Lines that already have the rate are skipped; the log count gives only the lines
        // actually changed.
        foreach (var position in vorhanden.Where(p => p.Steuersatz != prozent))
        {
            // The filter replaces an earlier tax-rate change of the same line, so repeated edits
            // leave one stored change per line.
            BelegKorrekturen.FuegePositionsAenderungHinzu(
                beleg.PdfPfad,
                new PositionsAenderung
                {
                    Operation = PositionsOperation.SetzeWert,
                    Id = position.Id,
                    Feld = "Steuersatz",
                    Wert = wert,
                    Anzeige = AnzeigeVon(position),
                },
                a => a.Operation == PositionsOperation.SetzeWert && a.Id == position.Id
                    && a.Feld == "Steuersatz");
            gesetzt++;
        }
        using (Protokoll.FuerProfil(beleg.ProfilName))
        {
            Protokoll.Info(
                $"Prüffenster: Steuersatz " +
                $"{prozent.ToString("0.##", CultureInfo.InvariantCulture)} % für " +
                $"{gesetzt} markierte " +
                $"Position(en) (nur {Path.GetFileName(beleg.PdfPfad)}).");
        }
        return null;
    }

    /// <summary>
    /// Setzt Felder der Position <paramref name="nummer"/> – Nummer, Artikelnummer,
    /// Einheit, Einzelpreis, Rabatt, Steuersatz, Steuerart. Liefert einen Fehlertext
    /// oder <c>null</c>.
    /// </summary>
    public string SetzePositionsFelder(WartenderBeleg beleg, int nummer,
        IReadOnlyDictionary<string, string> felder)
    {
        var id = IdVon(beleg, nummer);
        if (id == null)
        {
            return $"Position {nummer} gibt es nicht.";
        }
        return SetzePositionsFelder(beleg, id, felder);
    }

    /// <summary>
    /// <inheritdoc cref="SetzePositionsFelder(WartenderBeleg, int,
    /// IReadOnlyDictionary{string,string})"/> – über die Kennung; jedes geänderte Feld
    /// ersetzt eine frühere Änderung desselben Felds.
    /// </summary>
    public string SetzePositionsFelder(WartenderBeleg beleg, string id,
        IReadOnlyDictionary<string, string> felder)
    {
        ArgumentNullException.ThrowIfNull(felder);
        var position = PositionMitId(Erzeuge(beleg), id);
        if (position is null)
        {
            return PositionNichtMehrDa;
        }
        var aenderungen = new List<(string Feld, string Wert)>();
        // Every field is checked before anything is stored, so an invalid value or unknown field
        // leaves all fields unchanged.
        foreach (var (feldKennung, rohwert) in felder)
        {
            var wert = rohwert?.Trim() ?? string.Empty;
            switch (feldKennung)
            {
                case "ArtikelNummer":
                    // An empty article number is a real change here: it clears a printed article
                    // number.
                    if (wert != position.ArtikelNummer)
                        aenderungen.Add((feldKennung, wert));
                    break;
                case "Einheit":
                    // Leer lässt die Einheit, wie sie ist.
                    if (wert.Length > 0 && wert != position.Einheit)
                        aenderungen.Add((feldKennung, wert));
                    break;
                case "Nummer":
                    // An empty line number leaves the printed number as it is.
                    if (wert.Length > 0 && wert != position.GedrucktNr)
                        aenderungen.Add((feldKennung, wert));
                    break;
                case "Rabatt" or "Einzelpreis" or "Steuersatz":
                {
                    // An empty numeric field means "leave it", not zero.
                    if (wert.Length == 0)
                        break;
                    if (!RechnungsExtraktor.TryParseDezimal(
                            wert.Replace("%", string.Empty).Replace("€", string.Empty).Trim(),
                            out var zahl))
                        return $"„{wert}“ ist keine Zahl.";
                    if (feldKennung == "Rabatt" && zahl is < 0m or > 100m)
                        return "Der Rabatt muss zwischen 0 und 100 % liegen.";
                    // A missing old value counts as 0, so entering 0 for a missing price, rate or
                    // discount stores nothing.
                    var vorher = feldKennung switch
                    {
                        "Einzelpreis" => position.Einzelpreis ?? 0m,
                        "Steuersatz" => position.Steuersatz ?? 0m,
                        _ => position.Rabatt ?? 0m,
                    };
                    if (zahl != vorher)
                        aenderungen.Add((feldKennung,
                            zahl.ToString(CultureInfo.InvariantCulture)));
                    break;
                }
                case "Steuerkategorie":
                {
                    // An empty tax kind is stored as an empty value, which clears the kind set on
                    // the line.
                    Steuerkategorie? neu = null;
                    if (wert.Length > 0)
                    {
                        // Enum.TryParse also accepts numbers outside the enum, so IsDefined is
                        // needed to refuse them.
                        if (!Enum.TryParse<Steuerkategorie>(wert, out var kat)
                            || !Enum.IsDefined(kat))
                            return $"„{wert}“ ist keine Steuerart.";
                        // Tax kinds that apply only to the whole invoice are refused per line.
                        if (!SteuerkategorieText.JePositionErlaubt(kat))
                            return $"„{SteuerkategorieText.Anzeige(kat)}“ gilt nur für den "
                                + "ganzen Beleg – bitte „Steuer für den Beleg“ wählen.";
                        neu = kat;
                    }
                    if (neu != position.Steuerkategorie)
                        aenderungen.Add((feldKennung, neu?.ToString() ?? string.Empty));
                    break;
                }
                default:
                    return $"Feld „{feldKennung}“ gibt es nicht.";
            }
        }
        foreach (var (feld, wert) in aenderungen)
        {
            // Each changed field replaces an earlier SetzeWert change of the same field on the same
            // line.
            BelegKorrekturen.FuegePositionsAenderungHinzu(
                beleg.PdfPfad,
                new PositionsAenderung
                {
                    Operation = PositionsOperation.SetzeWert,
                    Id = position.Id,
                    Feld = feld,
                    Wert = wert,
                    Anzeige = AnzeigeVon(position),
                },
                a => a.Operation == PositionsOperation.SetzeWert && a.Id == position.Id
                    && a.Feld == feld);
        }
        return null;
    }

    /// <summary>
    /// Liest aus einem im Fenster gezogenen Rahmen auf Seite <paramref name="seite"/>
    /// einen Vorschlag für eine neue Position – mit den Spalten der Vorlage, soweit
    /// es sie gibt; <c>null</c>, wenn im Rahmen nichts zu lesen ist. Deckt der Rahmen
    /// eine schon gelesene Position, warnt der Hinweis vor doppelter Zählung.
    /// </summary>
    public PositionsVorschlag PositionAusRahmen(WartenderBeleg beleg, int seite,
        double x1, double y1, double x2, double y2)
    {
        IReadOnlyList<TextWort> woerter;
        // All words of the PDF are read; the frame and page are applied later in
        // RahmenPosition.Lese.
        using (var extraktor = PdfTextExtraktor.AusDatei(beleg.PdfPfad))
        {
            woerter = extraktor.ExtrahiereAlleWoerter();
        }
        var ansicht = Erzeuge(beleg);
        var spalten = new List<SpaltenBand>();
        var betrieb = FindeBetrieb(beleg);
        // Columns from the template are used only when a template is named and its database file
        // exists; otherwise the frame is read with no columns.
        if (betrieb != null && File.Exists(betrieb.TemplateDbDatei)
            && !string.IsNullOrEmpty(ansicht.Vorlage))
        {
            using (var vorlagen = betrieb.OeffneVorlagen())
            {
                var vorlage = vorlagen.Lade(ansicht.Vorlage);
                if (vorlage != null)
                {
                    spalten.AddRange(vorlage.Spalten);
                }
            }
        }
        if (RahmenPosition.Lese(woerter, spalten, seite, x1, y1, x2, y2) is not { } gelesen)
        {
            return null;
        }
        // Lines with a line action are ignored both for the insert position and for the
        // double-count check.
        var entfernt = ansicht.PositionsAktionen.Select(a => a.Nummer).ToHashSet();
        var nachNummer = RahmenPosition.NachNummerFuer(ansicht.Positionen, entfernt, gelesen.Item2);
        // The warning fires when a stored place of a remaining line covers more than half of the
        // drawn frame.
        var schonGelesen = ansicht.Positionen.FirstOrDefault(p =>
            !entfernt.Contains(p.Nummer) && p.Stellen.Any(st => Deckt(st, gelesen.Item2)));
        var hinweis = schonGelesen != null
            ? $"Achtung: Diese Zeile ist schon als Position {schonGelesen.Nummer} gelesen – "
                + "eine zweite Position würde doppelt zählen."
            : gelesen.Item4;
        // For credit notes shown with a minus, the suggestion is turned to the signs and German
        // format of the window.
        IReadOnlyDictionary<string, string> werte = ansicht.GutschriftMitMinus
            ? WieImFenster(gelesen.Item1)
            : gelesen.Item1;
        return new PositionsVorschlag(werte, gelesen.Item2, nachNummer, gelesen.Item3, hinweis);
    }

    /// <summary>
    /// Für Gutschriften mit Minus: Menge und Betrag bekommen das umgekehrte
    /// Vorzeichen, deutsch formatiert, wie sie im Fenster stehen.
    /// </summary>
    private static Dictionary<string, string> WieImFenster(
        IReadOnlyDictionary<string, string> felder)
    {
        var deDe = CultureInfo.GetCultureInfo("de-DE");
        var neu = felder.ToDictionary(f => f.Key, f => f.Value);
        foreach (var feld in new[] { "Menge", "Betrag" })
        {
            // Values that do not parse are kept unchanged.
            if (neu.TryGetValue(feld, out var wert)
                && RechnungsExtraktor.TryParseDezimal(wert, out var zahl))
            {
                // Quantities keep up to four decimals and amounts get two with group separators,
                // e.g. 1234.5 becomes "-1.234,50".
                neu[feld] = (-zahl).ToString(
                    feld == "Menge" ? "0.####" : "N2", deDe);
            }
        }
        return neu;
    }

    /// <summary>Deckt <paramref name="a"/> auf derselben Seite mehr als die Hälfte
    /// von <paramref name="b"/>?</summary>
    private static bool Deckt(Markierung a, Markierung b)
    {
        if (a.Seite != b.Seite)
        {
            return false;
        }
        // Overlap on each axis; a negative value means the boxes are apart along that axis.
        var ueberschneidX = Math.Min(a.X + a.Breite, b.X + b.Breite) - Math.Max(a.X, b.X);
        var ueberschneidY = Math.Min(a.Y + a.Hoehe, b.Y + b.Hoehe) - Math.Max(a.Y, b.Y);
        // The share is measured against b only, e.g. a 10×10 box b needs more than 50 units of
        // overlap with a.
        return ueberschneidX > 0 && ueberschneidY > 0
            && ueberschneidX * ueberschneidY > 0.5 * b.Breite * b.Hoehe;
    }

    /// <summary>
    /// Prüft die XML des Belegs für das Zielformat – und, wo nicht strukturiert
    /// ausgegeben wird, zusätzlich automatisch – mit den offiziellen Prüfregeln.
    /// Liefert den Hinweis, wenn alles gültig ist, sonst <c>null</c>.
    /// </summary>
    public string Siegel(WartenderBeleg beleg)
    {
        // Only stop kinds that allow a seal are checked; without a matching setup there is no
        // message.
        if (!PruefBewertung.SiegelHalt(beleg.Halt.Art)
            || FindeBetrieb(beleg) is not { } betrieb)
        {
            return null;
        }
        var ziele = new List<ZugferdFormat> { betrieb.Zielformat };
        // When the output is not a structured invoice, the automatic format is checked as well,
        // unless it already is the target.
        if (betrieb.Drucker.Ausgabeform != AusgabeForm.NurXml
            && betrieb.Zielformat != ZugferdFormat.ZugferdEn16931)
        {
            ziele.Add(ZugferdFormat.ZugferdEn16931);
        }
        foreach (var ziel in ziele)
        {
            var xml = XmlVorschau(beleg, betrieb, ziel);
            // Output that does not start with an XML tag counts as not valid, without calling the
            // validator.
            var erstens = xml.TrimStart().StartsWith('<')
                ? ERechnungValidator.Pruefe(Encoding.UTF8.GetBytes(xml), ziel) : null;
            // The first target that fails returns null, so the message is shown only when every
            // target passes.
            if (erstens?.IstGueltig != true)
            {
                return null;
            }
        }
        return $"✓ Geprüft mit den offiziellen Prüfregeln: "
            + ERechnungValidator.RegelwerkText(ziele, true);
    }
}
