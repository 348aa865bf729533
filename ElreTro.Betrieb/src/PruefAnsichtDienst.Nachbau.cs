using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pdf.Nachbau;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Rechenwege für die Prüfansicht im Programm, ohne Anzeige, damit sie
/// sich von der Oberfläche trennen – auch im Test.
/// </summary>
public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle,
    ISperrbereichQuelle, ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle,
    IGedruckteSpaltenQuelle, ILesartenQuelle, IZuKlaerenQuelle, INachbauQuelle
{
    // -- Nachbau: Herzstück der Einsendung (mit Selbstkontrolle) ----------

    /// <summary>
    /// Baut den annotierten Nachbau für die Einsendung. Die Datei liegt
    /// unter <c>brarito-zugferd-nachbau</c> im temporären Ordner; nur der
    /// beste Versuch bleibt liegen.
    /// </summary>
    public NachbauVorschau BaueNachbau(WartenderBeleg beleg, IReadOnlyCollection<NachbauStelle> zusaetzlich, int startwert)
    {
        System.ArgumentNullException.ThrowIfNull(beleg);
        var profil = FindeBetrieb(beleg);
        // Returns null rather than throwing when no profile matches or the PDF is gone, so callers
        // must handle a missing preview.
        if (profil is null || !System.IO.File.Exists(beleg.PdfPfad)) return null;
        byte[] pdf = System.IO.File.ReadAllBytes(beleg.PdfPfad);
        string ordner = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brarito-zugferd-nachbau");
        System.IO.Directory.CreateDirectory(ordner);
        // Whether the document is marked as our own comes only from the presence of a correction
        // with that field, not from its value.
        bool unserBeleg = BelegKorrekturen.Lade(beleg.PdfPfad).Any(k => k.Feld == "IstUnserBeleg");
        using var store = profil.OeffneVorlagen();
        var lexikon = LabelLexikon.AusStore(store);
        using var sitzung = lexikon.Gilt();
        var verarbeiter = NeuerVerarbeiter(profil, store, LadeStammdatenOderNull(profil), unserBeleg,
            BelegKorrekturen.Lade(beleg.PdfPfad), false);
        // The original is read first; its template is then reused for every read-back, so the
        // replica is judged against the same layout and not against a newly guessed one.
        var (gelesen, vorlage) = LiesFuerNachbau(verarbeiter, beleg.PdfPfad, null);
        var optionen = new NachbauOptionen(Beschriftungen(lexikon, vorlage), zusaetzlich, startwert);
        (NachbauErgebnis nachbau, string datei, VerarbeitungsErgebnis zurueckgelesen, List<string> unterschiede)? gefunden = null;
        // Up to nine attempts (Versuch 0 to 8), each producing a fresh replica that is read back
        // and compared with the original reading; the attempt with the fewest differences is kept.
        for (int bluete = 0; bluete <= 8; bluete++)
        {
            var nachbau = RechnungsNachbau.Erzeuge(pdf, optionen with { Versuch = bluete });
            string datei = System.IO.Path.Combine(ordner, $"nachbau-{System.Guid.NewGuid():N}.pdf");
            System.IO.File.WriteAllBytes(datei, nachbau.Pdf);
            var zurueckgelesen = LiesFuerNachbau(verarbeiter, datei, vorlage).Ergebnis;
            var unter = NachbauGegenprobe.Vergleiche(gelesen, zurueckgelesen, nachbau);
            // Only a strictly smaller difference count replaces the current best, so on a tie the
            // earlier attempt stays and the later file is deleted. This keeps exactly one replica
            // file in the temp folder.
            if (gefunden is null || unter.Count < gefunden.Value.unterschiede.Count)
            {
                if (gefunden is not null) LoescheStill(gefunden.Value.datei);
                gefunden = (nachbau, datei, zurueckgelesen, unter);
            }
            else LoescheStill(datei);
            // Stops at the first attempt with no differences. When amounts are not altered, every
            // attempt would print the same figures, so one attempt is enough whatever the result.
            if (unter.Count == 0 || !nachbau.BetraegeVerfremdet) break;
        }
        // Safe to unwrap: the loop runs at least once and the first attempt always sets the
        // result.
        var (zeigen, anzeige, ergGez, unterGez) = gefunden!.Value;
        if (!zeigen.Sauber)
        {
            // Das Senden ist bei unsauberem Nachbau gesperrt; die Warnung
            // hält den Grund fest.
            Protokoll.Warnung($"Anonymer Nachbau: Selbstkontrolle fand {zeigen.Reste.Count} Rest(e) des Originals – Senden gesperrt.");
        }
        return new NachbauVorschau(anzeige, zeigen.Woerter, zeigen.SeitenGroessen,
            zeigen.BetraegeVerfremdet, zeigen.Sauber, unterGez,
            Bericht(ergGez, vorlage is not null, zeigen, unterGez), zeigen.Bilder);
    }

    /// <summary>Rendert eine Seite zur Bildvorschau – gehört zum Nachbau-Weg.</summary>
    public string PdfSeitenbild(string pdfPfad, int seite, int dpi = 110)
        => SeitenRenderer.Rendere(pdfPfad, seite, dpi);

    /// <summary>
    /// Schickt den anonymen Nachbau ab. Nur ein sauberer Nachbau wird
    /// gesendet.
    /// </summary>
    public NachbauSendung SendeNachbau(NachbauVorschau vorschau, string beschreibung, string kontakt)
        => SendeNachbau(vorschau, beschreibung, kontakt, null);

    /// <summary>
    /// Sendeweg des Nachbaus mit austauschbarem Versand; der Anhang ist
    /// der Nachbau, nicht der eigene Beleg.
    /// </summary>
    internal static NachbauSendung SendeNachbau(NachbauVorschau vorschau, string beschreibung, string kontakt, INachbauVersand versand)
    {
        System.ArgumentNullException.ThrowIfNull(vorschau);
        // The clean check repeats here because this path is internal and static and can be reached
        // without going through the preview dialog.
        if (!vorschau.Sauber)
            return new NachbauSendung(false, "Im Nachbau steht noch Text Ihres Belegs. Bitte die Stelle schwärzen.");
        try
        {
            var quittung = NachbauEinsendung.Sende(Paket(vorschau, beschreibung, kontakt), versand);
            // The wording depends only on whether a contact was given; an empty or whitespace
            // contact means no reply by email is promised.
            return new NachbauSendung(true, string.IsNullOrWhiteSpace(kontakt)
                ? $"Gesendet – vielen Dank! Vorgangsnummer {quittung}. Bei Rückfragen nennen Sie bitte diese Nummer."
                : $"Gesendet – vielen Dank! Vorgangsnummer {quittung}. Wir melden uns bei Rückfragen per E-Mail.");
        }
        catch (NachbauVersandException ex)
        {
            Protokoll.Warnung("Anonymer Nachbau nicht gesendet: " + ex.Message);
            return new NachbauSendung(false, ex.Message);
        }
    }

    /// <summary>
    /// Baut das geteilte Pipeline-Paket aus der Vorschau. Ohne
    /// <paramref name="mitPdf"/> bleibt der Nachbau draußen – für den
    /// Begleittext, der dieselbe Form wie im Versand haben soll.
    /// </summary>
    private static NachbauPaket Paket(NachbauVorschau vorschau, string beschreibung, string kontakt, bool mitPdf = true)
    {
        System.ArgumentNullException.ThrowIfNull(vorschau);
        // Without the PDF an empty byte array stands in, so the covering text is built from the
        // very same package shape as the one that is sent.
        return new NachbauPaket(
            mitPdf ? System.IO.File.ReadAllBytes(vorschau.PdfPfad) : System.Array.Empty<byte>(),
            beschreibung ?? string.Empty,
            vorschau.Bericht,
            ArbeitsplatzRegister.SaubereVersion(ProgrammVersion.Aktuell()),
            (kontakt ?? string.Empty).Trim());
    }

    /// <summary>
    /// Der geschriebene Begleittext – so wie er ins Ziel käme. Der
    /// Dialog zeigt genau diese Form an, nicht eine eigene Zusammenfügung.
    /// </summary>
    public static string NachbauBegleittext(NachbauVorschau vorschau, string beschreibung, string kontakt)
        => NachbauEinsendung.Begleittext(Paket(vorschau, beschreibung, kontakt, mitPdf: false));

    /// <summary>Die fachliche Gültigkeit der Kontaktangabe.</summary>
    public static bool NachbauKontaktGueltig(string kontakt)
        => NachbauEinsendung.KontaktGueltig(kontakt);

    /// <summary>
    /// Speichert den Nachbau mitsamt Begleittext auf einen frei wählbaren
    /// Platz. Nur mit geprüftem Nachbau; der geteilte Ablageweg der
    /// Pipeline hält Paketform, Pdf und Begleittext zusammen.
    /// </summary>
    public static string SpeichereNachbau(NachbauVorschau vorschau, string beschreibung, string kontakt, string pdfZiel)
    {
        System.ArgumentNullException.ThrowIfNull(vorschau);
        // Saving follows the same rule as sending and throws on a replica that is not clean
        // instead of returning a result.
        if (!vorschau.Sauber)
            throw new System.InvalidOperationException("Im Nachbau steht noch Text des Belegs.");
        return NachbauEinsendung.Speichere(Paket(vorschau, beschreibung, kontakt), pdfZiel);
    }

    /// <summary>
    /// Das Probelesen des Nachbaus: mit der übergebenen Vorlage, sonst
    /// ohne Vorlage oder mit dem Vorschlag des Verarbeiters. Scheitert das
    /// Lesen, bleibt nur die übergebene Vorlage.
    /// </summary>
    private static (VerarbeitungsErgebnis Ergebnis, RechnungTemplate Vorlage) LiesFuerNachbau(BelegVerarbeiter verarbeiter, string pdf, RechnungTemplate vorlage)
    {
        try
        {
            if (vorlage is not null) return (verarbeiter.VerarbeiteMitVorlage(pdf, vorlage), vorlage);
            // Ohne Vorlage liest der Verarbeiter selbst; gelingt das nicht,
            // hilft sein Vorschlag.
            var (protokoll, vorschlag) = verarbeiter.Verarbeite(pdf, "Standardlayout");
            // A successful own reading brings its template along; the suggestion is used only when
            // there is no reading.
            if (protokoll is not null) return (protokoll, protokoll.VerwendetesTemplate);
            return vorschlag is null
                ? (null, null)
                : (verarbeiter.VerarbeiteMitVorlage(pdf, vorschlag), vorschlag);
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.ArgumentException or System.IO.IOException)
        {
            Protokoll.Warnung($"Anonymer Nachbau: Probelesen nicht möglich ({ex.Message}).");
            return (null, vorlage);
        }
    }

    /// <summary>
    /// Die Wörter, deren Stellen der Nachbau neutral halten soll: die
    /// gelernte Fassung der Grundbegriffe und die Zeilenerkenner der
    /// Vorlage.
    /// </summary>
    private static List<string> Beschriftungen(LabelLexikon lexikon, RechnungTemplate vorlage)
    {
        var texte = new List<string>();
        foreach (var gruppe in LexikonGruppen.Alle())
        {
            foreach (var eintrag in lexikon.Eintraege(gruppe))
                texte.AddRange(new[] { eintrag.Label }.Concat(eintrag.Synonyme));
        }

        if (vorlage is not null)
        {
            foreach (var region in vorlage.Regionen)
                texte.AddRange(new[] { region.Label }.Concat(region.AlternativeLabels ?? new List<string>()));
        }

        // Labels containing any digit or longer than 40 characters are dropped, and duplicates are
        // removed case-sensitively, so "Menge" and "menge" both remain.
        return texte
            .Where(t => !string.IsNullOrWhiteSpace(t) && t.All(c => !char.IsDigit(c)) && t.Length <= 40)
            .Distinct(System.StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Der Bericht erklärt dem Empfänger, was er ohne Beleg sieht: wie viele
    /// Stellen ersetzt wurden, was die Erkennung im Nachbau fand und wo sie
    /// vom Original abweicht.
    /// </summary>
    private static string Bericht(VerarbeitungsErgebnis gelesen, bool layoutBekannt, NachbauErgebnis nachbau, List<string> unterschiede)
    {
        string Ja(bool ja) => ja ? "ja" : "nein";
        var deutsch = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        var z = new System.Text.StringBuilder();
        // Counts use the invariant culture; amounts further down use de-DE, for example 1234.5
        // becomes "1.234,50".
        z.AppendLine(CultureInfo.InvariantCulture, $"Seiten: {nachbau.Seiten}, ersetzte Bilder: {nachbau.Bilder}");
        z.AppendLine(layoutBekannt ? "Layout: gelernt bzw. vorgeschlagen" : "Layout: keins gefunden");
        z.AppendLine(nachbau.BetraegeVerfremdet ? "Beträge: umgerechnet" : "Beträge: wie gedruckt");
        z.AppendLine(unterschiede.Count == 0
            ? "Probe: Der Nachbau liest sich wie das Original."
            : "Probe: Im Nachbau anders gelesen: " + string.Join(", ", unterschiede));
        if (gelesen is null)
        {
            z.AppendLine("Erkennung: Beleg nicht gelesen.");
            return z.ToString();
        }

        var rechnung = gelesen.Rechnung;
        z.AppendLine(CultureInfo.InvariantCulture, $"Positionen: {rechnung.Positionen.Count}");
        // A date counts as found only if it differs from default(DateTime).
        z.AppendLine(deutsch, $"Rechnungsnummer gefunden: {Ja(!string.IsNullOrEmpty(rechnung.Nummer))}, Datum: {Ja(rechnung.Datum != default)}, Kunde: {Ja(!string.IsNullOrEmpty(rechnung.Kunde.Name))}");
        z.AppendLine(deutsch, $"Summe netto: {rechnung.NettoGesamt.ToString("N2", deutsch)}, Summe brutto: {rechnung.BruttoGesamt.ToString("N2", deutsch)}");
        foreach (var nachfrage in gelesen.Nachfragen)
            z.AppendLine(deutsch, $"Nachfrage: {nachfrage.Meldung}");
        foreach (var fehler in gelesen.Validierung.Fehler)
            z.AppendLine(deutsch, $"Prüfregel: {fehler.Meldung}");
        return z.ToString();
    }

    private static void LoescheStill(string pfad)
    {
        // A replica that cannot be deleted is left behind without any message.
        try { System.IO.File.Delete(pfad); }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // Eine nicht löschbare Temporärdatei darf die Vorschau nicht
            // verhindern.
        }
    }

    /// <summary>
    /// Positionen für die Anzeige samt Herkunft und ihren Stellen im Beleg.
    /// </summary>
    private static List<PruefPosition> Positionen(VerarbeitungsErgebnis ergebnis, System.Collections.Generic.IReadOnlyList<TextWort> woerter, PositionsKennungen kennungen, System.Collections.Generic.IReadOnlyList<PositionsAenderung> protokoll)
    {
        var zeilen = ergebnis.PositionsZeilen;
        // Ohne gelernte Gerätewörter gilt „Status“.
        var geraeteWoerter = (ergebnis.VerwendetesTemplate?.Zaehler?.GeraeteWoerter?
                .Select(w => w.Trim()).Where(w => w.Length > 0).ToList())
            ?? new List<string> { "Status" };
        var zeilenWoerter = Zeilen(woerter).ToList();
        var anzeige = new List<PruefPosition>();
        // Die gedruckten Nummern gelten nur, wenn die Positionen eins zu
        // eins zugeordnet sind und die erste Kennung passt.
        bool gedruckt = ergebnis.Rechnung.Positionen.Count == zeilen.Count
            && ergebnis.Rechnung.Positionen.Count > 0
            && ergebnis.Rechnung.PositionsKennungen()[0] == ergebnis.Rechnung.Positionen[0].GedruckteNummer.Trim();
        for (int i = 0; i < zeilen.Count; i++)
        {
            var zeile = zeilen[i];
            var folge = i + 1 < zeilen.Count ? zeilen[i + 1] : null;
            // Read positions are paired with row images by index only when the counts match;
            // otherwise every row is built from the raw row data.
            var eingelesen = ergebnis.Rechnung.Positionen.Count == zeilen.Count
                ? ergebnis.Rechnung.Positionen[i] : null;
            bool zaehler = ergebnis.VerwendetesTemplate?.Formular == FormularTyp.Zaehler;
            var bereiche = zaehler
                ? ZaehlerBereiche(zeilenWoerter, zeile, folge, geraeteWoerter)
                : PositionsBereiche(zeilenWoerter, zeile, folge, RabattZeile.Grenze(ergebnis.VerwendetesTemplate), TabellenBildBauer.Langtext(zeile, eingelesen, zeilenWoerter), eingelesen?.Bezeichnung);
            var ort = bereiche.Count > 0 ? bereiche[0] : null;
            // Missing identifiers yield an empty string, and that never matches a "new" entry in
            // the change log.
            var kennung = i < kennungen.Ids.Count ? kennungen.Ids[i] : string.Empty;
            var herkunft = protokoll.Any(a => a.Operation == PositionsOperation.LegeAn && a.Id == kennung)
                ? PositionsHerkunft.Neu
                : PositionsHerkunft.Gelesen;
            anzeige.Add(eingelesen is not null
                ? new PruefPosition(i + 1, eingelesen.ArtikelNummer, eingelesen.Bezeichnung, eingelesen.Beschreibung,
                    eingelesen.Menge, eingelesen.PositionsNetto, ort, bereiche, Merkmale(eingelesen),
                    string.IsNullOrWhiteSpace(eingelesen.Einheit) ? "Stk" : eingelesen.Einheit.Trim(),
                    eingelesen.Steuersatz, kennung, herkunft,
                    eingelesen.Einzelpreis, RabattVon(eingelesen, zeile.RabattProzent),
                    gedruckt ? eingelesen.GedruckteNummer.Trim() : string.Empty,
                    eingelesen.Steuerkategorie, eingelesen.Preiseinheit)
                : new PruefPosition(i + 1, zeile.ArtikelNummer, zeile.Bezeichnung, zeile.Beschreibung,
                    zeile.Menge, zeile.Gesamt, ort, bereiche, string.Empty, string.Empty, null, kennung, herkunft,
                    zeile.Einzelpreis));
        }

        // Eine Ersatzposition ohne Zeilenbild wird eigens angezeigt.
        if (zeilen.Count == 0 && ergebnis.Rechnung.Positionen.Count == 1 && kennungen.Ids.Count == 1)
        {
            var eingelesen = ergebnis.Rechnung.Positionen[0];
            if (ExtraktionsErgebnisBuilder.IstErsatzposition(eingelesen))
            {
                anzeige.Add(new PruefPosition(1, eingelesen.ArtikelNummer, eingelesen.Bezeichnung, eingelesen.Beschreibung,
                eingelesen.Menge, eingelesen.PositionsNetto, null, null, string.Empty,
                eingelesen.Einheit, eingelesen.Steuersatz, kennungen.Ids[0], PositionsHerkunft.Ersatz,
                eingelesen.Einzelpreis));
            }
        }

        return anzeige;
    }

    /// <summary>
    /// Der gedruckte Rabattsatz gilt nur, wenn er mit Menge, Einzelpreis
    /// und Nettosumme aufgeht; sonst wird er aus den eingelesenen Preisen
    /// errechnet.
    /// </summary>
    internal static decimal? RabattVon(InvoiceLine linie, decimal? gedruckt = null)
    {
        // A printed rate is used only if it works out with quantity, unit price and net amount.
        if (gedruckt is { } anGedruckt && RabattZeile.GehtAuf(linie.Menge, linie.Einzelpreis, anGedruckt, linie.PositionsNetto)) return anGedruckt;
        decimal ohneRabatt = linie.Menge * linie.Einzelpreis;
        // Zero or negative gross, for example a credit line or a zero price, gives no rate, which
        // also avoids dividing by zero.
        if (ohneRabatt <= 0m) return null;
        // For example, quantity 2 at 50.00 with net 90.00 gives 100*(1-90/100) = 10.00 %.
        decimal prozent = System.Math.Round(100m * (1 - linie.PositionsNetto / ohneRabatt), 2, System.MidpointRounding.AwayFromZero);
        // Rates below 0.1 %, including negative ones where the net exceeds gross, count as no
        // discount.
        return prozent >= 0.1m ? prozent : null;
    }

    /// <summary>
    /// Die Nebeninformationen einer Position – EAN, Zolltarifnummer,
    /// Ursprungsland – in einer Zeile, getrennt vom Positionstext.
    /// </summary>
    private static string Merkmale(InvoiceLine linie)
        => string.Join("  ·  ", new[]
        {
            string.IsNullOrWhiteSpace(linie.Gtin) ? null : "EAN " + linie.Gtin,
            string.IsNullOrWhiteSpace(linie.Warentarifnummer) ? null : "Zolltarifnr. " + linie.Warentarifnummer,
            string.IsNullOrWhiteSpace(linie.Ursprungsland) ? null : "Herkunftsland " + linie.Ursprungsland
        }.Where(t => t != null)!);
}
