using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using ElreTro.Extraction;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle, ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle, IZuKlaerenQuelle, INachbauQuelle
{
    /// <summary>
    /// Die Tabellen­sicht aus einer Vorlage: aus der gewählten Position, sonst aus
    /// den Spaltenbändern. Darstellung, Lauf und Probe teilen sich diesen Stand –
    /// so öffnet die Probe aus der Grafik heraus, wie die Grafik sie sich denkt.
    /// </summary>
    private static TabellenStand StandFuer(RechnungTemplate vorlage, IReadOnlyList<List<TextWort>> zeilen)
    {
        if (vorlage.Musterposition is { } muster) return MusterStand(vorlage, muster, zeilen);

        var rechtecke = new List<Markierung>();
        var bereiche = TabellenAnpassung.Bereiche(zeilen, vorlage);
        foreach (var (seite, oben, unten) in bereiche)
        {
            // Die Breite wird unten aus den Wörtern im Bereich gesetzt.
            rechtecke.Add(new Markierung(seite, 20, unten, 0, oben - unten));
        }

        // Breite des Bereichs: vom linkesten bis zum rechtesten Wort mit 3 Punkten
        // Rand; ohne Wörter gilt die Blattbreite.
        const double blattLinks = 20, blattRechts = 575;
        double links = blattLinks, rechts = blattRechts;
        // Only words whose Y lies inside a range on the same page count; the limits are inclusive.
        var woerter = zeilen.SelectMany(z => z)
            .Where(w => !string.IsNullOrWhiteSpace(w.Text)
                        && bereiche.Any(b => b.Seite == w.Seite && w.Y >= b.Unten && w.Y <= b.Oben))
            .ToList();
        if (woerter.Count > 0)
        {
            // For example, words from X=50 to a right edge of 400 give a width from 47 to 403.
            links = woerter.Min(w => w.X) - 3;
            rechts = woerter.Max(w => w.X + w.Breite) + 3;
        }

        rechtecke = [.. rechtecke.Select(b => b with { X = links, Breite = rechts - links })];

        var spalten = new List<TabellenSpalte>();
        var mitTitel = vorlage.Spalten.Any(b => b.Titel is not null);
        foreach (var band in vorlage.Spalten.OrderBy(b => b.Von))
        {
            // Spalten ohne passendes Wort im Rechteck bleiben draußen.
            if (rechtecke.Count == 0) break;
            // Once a column has its own title, every band is kept; the word check only runs for
            // bands without titles.
            if (!mitTitel && !HatPassendeWoerter(band.Rolle, band, woerter)) continue;

            // Each column reuses the table rectangles, narrowed to the band's horizontal range.
            var anBand = rechtecke.Select(b => b with { X = band.Von, Breite = band.Bis - band.Von }).ToList();
            spalten.Add(new TabellenSpalte(band.Name, SpaltenAnzeige(band.Name),
                TabellenAnpassung.Spalten.Any(t => t.Id == band.Rolle && t.Pflicht),
                anBand, band.Typ, band.Titel, band.Steuersatz));
        }
        // Die Grundspalten, die noch kein Band haben, stehen unverankert dabei.
        foreach (var (name, anzeige, pflicht) in TabellenAnpassung.Spalten
                     .Where(t => t.Id is "Pos" or "Bezeichnung" or "Menge" or "Einzelpreis" or "Gesamt"))
        {
            // With titles, or with a band already present under that name, no loose basic column
            // is added, so each name appears at most once.
            if (mitTitel || spalten.Any(s => s.Name == name)) continue;
            spalten.Add(new TabellenSpalte(name, anzeige, pflicht, [], null, null, null));
        }
        var meldung = rechtecke.Count == 0
            ? "Keine Positionstabelle festgelegt – der Rechnungsbetrag wird als eine Position übernommen."
            : "Tabelle von " + TabellenAnpassung.KopfText(vorlage) + " bis " + TabellenAnpassung.EndeText(vorlage);
        IReadOnlyList<KopfTitel>? kopfTitel = null;
        IReadOnlyList<SpaltenGrenze>? grenzen = null;
        int rahmen = 0;
        if (TabellenAnpassung.Bereich(zeilen, vorlage) is (int von, int bis))
        {
            // The count covers only non-empty lines strictly between the start and end lines. For
            // example, von=3 and bis=7 checks lines 4 to 6; if bis <= von+1, the count is 0.
            rahmen = Enumerable.Range(von + 1, Math.Max(0, bis - von - 1))
                .Count(i => zeilen[i].Any(w => !string.IsNullOrWhiteSpace(w.Text)));
        }
        if (rechtecke.Count > 0 && !vorlage.KopfIstPositionsPraefix
            && TabellenAnpassung.Bereich(zeilen, vorlage) is (int anf, int end))
        {
            // Die Kopfzeilen liefern die Titel und, ohne eigene Titel, die Spaltengrenzen.
            kopfTitel = KopfSpalten.KopfTitel(zeilen, anf, end)
                .Select(t => new KopfTitel(t.Von, t.Bis, t.Titel)).ToList();
            // Head titles are always collected, but the head only sets the column borders when the
            // layout has no titles of its own.
            if (!mitTitel && KopfSpalten.Zerlege(zeilen, anf, end) is { } zerlegt)
                grenzen = zerlegt.Select(b => new SpaltenGrenze(b.Name, b.Von, b.Bis,
                    b.Typ, b.Titel, b.Steuersatz)).ToList();
        }
        return new TabellenStand(vorlage.Name, meldung, rechtecke, spalten, null,
            rechtecke.Count != 0 ? TabellenAnpassung.Pruefe(vorlage.Spalten) : [],
            grenzen, kopfTitel, false, TabellenBereichsRegel.Aus(vorlage), rahmen,
            Muster: false, Raender: TabellenRaender.Aus(vorlage),
            // Die Seiten melden, ob der Beleg dort die Titelzeile trägt.
            SeitenMitKopf: TabellenAnpassung.SeitenMitKopf(zeilen, vorlage),
            Zahlformat: vorlage.Zahlformat, PreiseBrutto: vorlage.PreiseBrutto);
    }

    /// <summary>
    /// Die Sicht eines Musters ohne Spalten: die Rechtecke sind die Bereiche,
    /// in denen der Beleg sich als Muster wiederfindet.
    /// </summary>
    private static TabellenStand MusterStand(RechnungTemplate vorlage, Musterposition muster,
        IReadOnlyList<List<TextWort>> zeilen)
    {
        var rechtecke = PositionsMuster.Bereiche(zeilen, muster)
            .Select(b => new Markierung(b.Seite, muster.Links, b.Unten,
                muster.Rechts - muster.Links, b.Oben - b.Unten))
            .ToList();
        // The count only drives the message, so a pattern that matches nothing still shows its
        // rectangles.
        var positionen = PositionsMuster.Lies(zeilen, muster, false).Count;
        var meldung = positionen == 0
            ? "Positionen nach der umrahmten Position – in diesem Beleg passt keine Zeile dazu."
            : $"Positionen nach der umrahmten Position ({positionen} gefunden)";
        return new TabellenStand(vorlage.Name, meldung, rechtecke, [], null, null, null, null, false,
            // Muster trägt den Fall.
            null, 0, Muster: true);
    }

    /// <summary>
    /// Anzeige des Spaltennamens – hängt an, was hinter dem Fortlaufzeichen steht:
    /// «WarenbewegungVon#1» wird zur Anzeige mit « 1» dahinter.
    /// </summary>
    internal static string SpaltenAnzeige(string name)
    {
        var platz = name.IndexOf('#', StringComparison.Ordinal);
        // For example, "Menge#2" gives the display of "Menge#2" followed by " 2"; the full name,
        // not the part before '#', goes to Anzeige.
        return platz < 0 ? TabellenAnpassung.Anzeige(name) : TabellenAnpassung.Anzeige(name) + " " + name[(platz + 1)..];
    }

    /// <summary>
    /// Die Grafik und das Layout prüfen dieselben Wörter – tun sie es anders, denkt
    /// die Grafik «Spalte da» und das Layout «Spalte nicht erkannt». Darum steht
    /// die Abstimmung an einer Stelle.
    /// </summary>
    internal static bool HatPassendeWoerter(string name, SpaltenBand band, List<TextWort> tabellenWoerter)
    {
        // A word belongs to the band by its horizontal centre, with inclusive limits. For example,
        // X=100 and Breite=20 give 110, which fits the band 100–110.
        var inSpalte = tabellenWoerter
            .Where(w => w.X + w.Breite / 2 >= band.Von && w.X + w.Breite / 2 <= band.Bis).ToList();
        if (inSpalte.Count == 0) return false;
        return SpaltenTyp.Basis(name) switch
        {
            "Menge" => Anteil(inSpalte, w => RechnungsExtraktor.IstPlausibleMenge(w.Text.Trim())),
            "Einzelpreis" or "Gesamt" or "RabattBetrag"
                => Anteil(inSpalte, w => RechnungsExtraktor.IstGeldwertPosition(w.Text.Trim())),
            "RabattProzent" or "UstSatz"
                => Anteil(inSpalte, w => Regex.IsMatch(w.Text.Trim(), @"^-?\d+(?:[.,]\d+)?\s*%?$")),
            "Pos" => Anteil(inSpalte, w => PositionsNummerVorn.IsMatch(w.Text.Trim())
                                           || !w.Text.Trim().Any(char.IsDigit)),
            "Bezeichnung" or "Langtext"
                => inSpalte.Any(w => w.Text.Trim().Any(char.IsLetter)),
            _ => true,
        };
    }

    private static bool Anteil(List<TextWort> woerter, Func<TextWort, bool> passt)
    {
        // Only words containing a digit count, so text in a number column does not drag down the
        // share.
        var zaehlbar = woerter.Where(w => w.Text.Trim().Any(char.IsDigit)).ToList();
        // More than half must match; 2 of 4 is not enough and 3 of 4 is. With no word containing a
        // digit the result is false.
        return zaehlbar.Count > 0 && zaehlbar.Count(passt) * 2 > zaehlbar.Count;
    }

    public TabellenVorschau VorschauTabelle(WartenderBeleg beleg, TabellenEntwurf entwurf)
    {
        var (vorlage, fehler) = LadeVorlage(beleg);
        // Fand der Abgleich kein Layout, entsteht ein neues aus dem Entwurf – die
        // Vorschau zeigt dann dieselbe Sicht.
        var frisch = vorlage is null && KannNeuesLayout(beleg);
        // With no layout and no way to create one, only the loading error is returned; otherwise
        // the preview reads with the invoice's stored rules, as the run does.
        return vorlage is null && !frisch
            ? new TabellenVorschau(fehler, null, null)
            : Vorschau(beleg, vorlage!, LeseZeilen(beleg.PdfPfad), entwurf, wieGelesen: true).Vorschau;
    }

    /// <param name="wieGelesen">
    /// Mit den am Beleg gespeicherten Regeln, wie der Lauf liest; sonst ohne sie,
    /// aber mit den übrigen Korrekturen außer der Tabelle am Beleg.
    /// </param>
    private (TabellenVorschau Vorschau, RechnungTemplate? Vorlage) Vorschau(WartenderBeleg beleg,
        RechnungTemplate? vorlage, IReadOnlyList<List<TextWort>> zeilen, TabellenEntwurf entwurf, bool wieGelesen = false)
    {
        var neu = vorlage is null;
        // A layout from a newer version is never changed or trial-read here, only reported.
        if (vorlage is not null && vorlage.NurLesbar)
            return (new TabellenVorschau("Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.", null, null), null);
        // A pattern row needs an existing layout, so a new layout from a draft with a pattern is
        // refused.
        if (neu && entwurf.Muster is not null)
            return (new TabellenVorschau(MusterOhneLayoutText, null, null), null);
        // Ohne bestehendes Layout wird das neue aus dem Entwurf gelesen.
        string? meldung;
        IReadOnlyList<ElreTro.Pipeline.FeldKorrektur> korrekturen = BelegKorrekturen.Lade(beleg.PdfPfad);
        if (neu) (vorlage, meldung) = NeuesLayoutAusEntwurf(beleg, entwurf, zeilen);
        else
        {
            // Wie gelesen: die am Beleg gespeicherten Regeln gelten vor dem Entwurf.
            if (wieGelesen) foreach (var regel in BelegRegeln.Aus(korrekturen))
                    BelegRegeln.WendeAn(vorlage!, regel);
            meldung = WendeAn(vorlage!, zeilen, entwurf);
        }
        if (meldung is not null || vorlage is null) return (new TabellenVorschau(meldung ?? "Vorschau nicht möglich.", null, null), null);

        // Each preview works in its own randomly named copy inside a shared temp folder, so
        // parallel previews never write into the same file.
        var verzeichnis = Path.Combine(Path.GetTempPath(), "brarito-zugferd-vorschau");
        Directory.CreateDirectory(verzeichnis);
        var kopie = Path.Combine(verzeichnis, Guid.NewGuid().ToString("N") + ".db");
        try
        {
            // Vorlagendatenbank durch Lesemodus schützen.
            var aktiveDatei = FindeBetrieb(beleg).TemplateDbDatei;
            // The active layout store is opened read-only and copied with the SQLite backup API;
            // the trial save below only ever touches the copy, never the live layouts.
            using (var quelle = new SqliteConnection(new SqliteConnectionStringBuilder
                { DataSource = aktiveDatei, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
            using (var ziel = new SqliteConnection(new SqliteConnectionStringBuilder
                { DataSource = kopie, Pooling = false }.ToString()))
            {
                quelle.Open();
                ziel.Open();
                quelle.BackupDatabase(ziel);
            }

            // The draft is saved only into the copy, so the live store stays untouched even if
            // Erzeuge fails.
            using (var store = new SqliteTemplateStore(kopie, RechnungTemplate.BekannteFormatVersion))
                store.Speichere(vorlage, "Vorschau", false);
            // Ein neues Layout wird unter seinem Namen erzeugt.
            var vorschau = Erzeuge(beleg, kopie, neu ? vorlage.Name : null,
                wieGelesen ? [] : korrekturen.Where(k => !IstTabelleAmBeleg(k)).ToList());
            // The preview view comes from the same StandFuer as the graphic, so what is shown and
            // what is read agree.
            return (new(null, vorschau, StandFuer(vorlage, zeilen) with { Neu = neu }), vorlage);
        }
        finally
        {
            // .NET hält eine SQLite-Datei länger als eine Connection – der
            // Pool gibt sie sonst nicht frei, und jeder Probeversuch ließe
            // seine DB im TEMP liegen.
            SqliteConnection.ClearAllPools();
            // A failed delete is swallowed so that cleanup never hides the preview result or the
            // original exception.
            try { File.Delete(kopie); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    public VorlagenAenderung UebernimmTabelle(WartenderBeleg beleg, TabellenEntwurf entwurf)
    {
        // With no matching layout, the draft creates a new layout instead of changing an existing
        // one.
        if (LadeVorlage(beleg).Vorlage is null && KannNeuesLayout(beleg)) return LegeNeuesLayoutAn(beleg, entwurf);
        var ergebnis = AendereVorlage(beleg,
            (vorlage, zeilen) =>
            {
                var (regel, _, meldung) = TabellenRegel(beleg, entwurf, zeilen);
                if (regel is null) return meldung;
                BelegRegeln.WendeAn(vorlage, regel);
                return null;
            }, entwurf.Muster is not null ? "Positionen nach der umrahmten Position gelesen" : "Tabelle und Spalten angepasst");
        // The table correction is removed only after a successful change; on an error it stays on
        // the invoice and keeps working.
        if (ergebnis.Fehler is null && BelegKorrekturen.Lade(beleg.PdfPfad).Any(IstTabelleAmBeleg))
            // Die Vorlage trägt die Tabelle jetzt selbst.
            BelegKorrekturen.Entferne(beleg.PdfPfad, TabelleAmBelegFeld);
        return ergebnis;
    }
}
