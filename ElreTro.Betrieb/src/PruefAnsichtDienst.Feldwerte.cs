/*
 * Builds what the review window shows for a document's header data, and stores the values a
 * reviewer sets by hand. KopfAngabenFuer scans the recognised text lines for labelled header
 * values. It splits them into assignments to a known target and offers the reviewer can choose
 * from. MitFaelligkeitsFrage then turns a qualifying due date into a question whenever due-date
 * offers exist. The setters validate their input, store a FeldKorrektur under the document's PDF
 * path through BelegKorrekturen and log per profile; they return null on success and a user-facing
 * message otherwise. SetzeSteuerFuerBeleg writes its correction first and undoes it through
 * PruefeOderNimmZurueck when the rebuilt result fails its check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>Was das Prüffenster zeigt – alles, was zum Prüfen gehört.</summary>
public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle,
    ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle, IZuKlaerenQuelle, INachbauQuelle
{
    /// <summary>Die Kopfangaben des Beleges: was sich einem Ziel zuordnen lässt und was als Angabe angeboten wird.</summary>
    internal static (
        List<AngabenAngebot> Angebote,
        List<AngabenZuordnung> Zuordnungen
    ) KopfAngabenFuer(
        VerarbeitungsErgebnis ergebnis, IReadOnlyList<PruefFeld> felder,
        IReadOnlyList<PruefPosition> positionen,
        IReadOnlyList<FeldKorrektur> korrekturen, string layout)
    {
        // Both lists are filled in one pass and returned together, so a caller gets either both
        // empty or both from the same scan.
        List<AngabenAngebot> angebote = [];
        List<AngabenZuordnung> zuordnungen = [];
        // Without recognised text lines there is nothing to scan, and two empty lists come back.
        if (ergebnis.Zeilen is null)
        {
            return (angebote, zuordnungen);
        }

        Invoice r = ergebnis.Rechnung;
        // Die Stellenbänder je Seite: von der obersten bis zur untersten Stelle der Positionen.
        Dictionary<int, (double Oben, double Unten)> baender = positionen
            .SelectMany(p => p.Stellen)
            .GroupBy(s => s.Seite)
            .ToDictionary(
                g => g.Key,
                g => (g.Min(s => s.Y), g.Max(s => s.Y + s.Hoehe)));
        // Die Daten, die auf dem Beleg schon gelten, als reine Datumswerte
        HashSet<DateTime> daten = [r.FaelligkeitsDatum, r.LieferDatum, r.LeistungVon, r.LeistungBis, r.ReferenzDatum];
        foreach (Skonto skonto in r.Skonti)
        {
            daten.Add(r.Datum.AddDays(skonto.Tage));
        }
        // Von Hand gesetzte oder bestätigte Werte – das Belegdatum zählt nicht mit
        List<PruefFeld> belegt = felder.Where(f => f.Herkunft != FeldHerkunft.Automatisch
            && f.Schluessel != "Belegdatum").ToList();
        foreach (PruefFeld feld in belegt)
        {
            foreach (Match treffer in DatumImFeld.Matches(feld.Wert))
            {
                if (RechnungsExtraktor.ParseDatum(treffer.Value) is { } datum)
                {
                    daten.Add(datum);
                }
            }
        }
        // Jedes Wort eines belegten Wertes und der Wert selbst, kompakt geschrieben
        HashSet<string> werte = new(
            belegt.SelectMany(f => f.Wert.Split(' ', StringSplitOptions.RemoveEmptyEntries).Append(f.Wert))
                .Select(Kompakt).Where(w => w.Length > 0), StringComparer.Ordinal);
        // Alle Felder mit einer Stelle auf dem Beleg
        List<Markierung> stellen = felder.Where(f => f.Stelle is not null).Select(f => f.Stelle!).ToList();
        // First throws unless some target has the field LieferDatum; its pattern object is reused
        // below to keep delivery labels on delivery targets.
        Regex lieferung = Ziele.First(z => z.Ziel.Feld == "LieferDatum").Wort;
        int letzte = ergebnis.Zeilen.Where(z => z.Count > 0).Select(z => z[0].Seite).DefaultIfEmpty(1).Max();
        // Jede angetastete Beschriftung des Beleges kann einer anderen Angabe gehören
        List<KopfAngabe> kopfAngaben = KopfAngaben.Sammle(ergebnis.Zeilen)
            .Where(kandidat => RechnungsExtraktor.ParseDatum(kandidat.Wert) is not null
                || RechnungsExtraktor.TryParseDezimal(kandidat.Wert, out _) || kandidat.Wert.Length >= 4).ToList();
        // Korrekturen, die auf eine Stelle des Beleges zeigen
        IReadOnlyList<FeldKorrektur> gezeigt = korrekturen.Where(k => k.Seite > 0 && !k.GibtEsNicht).ToList();
        // Candidates are handled in collection order, so for overlapping assignments or offers at
        // one spot the earlier candidate wins.
        foreach (KopfAngabe angabe in kopfAngaben)
        {
            // A candidate whose page, X and Y all equal those of any correction has already been
            // answered by the reviewer and is skipped.
            if (korrekturen.Any(k => k.Seite == angabe.Seite && k.X == angabe.X && k.Y == angabe.Y))
            {
                continue;
            }
            Markierung hier = new(angabe.Seite, angabe.X, angabe.Y, angabe.Breite, angabe.Hoehe);
            (AngabenZiel? Ziel, AngabenArt[] Art, Regex Wort) zugeordnet = Ziele.FirstOrDefault(z => z.Wort.IsMatch(angabe.Beschriftung));
            if (zugeordnet.Ziel is not null)
            {
                // The assignment is added only if ReferenzFremd.Verdeckt, given the per-page
                // position bands, reports no earlier assignment covering this spot.
                if (zuordnungen.All(z => !ReferenzFremd.Verdeckt(z.Stelle, hier, baender)))
                {
                    zuordnungen.Add(new AngabenZuordnung(angabe.Beschriftung, zugeordnet.Ziel, hier,
                        KopfAngaben.InAnderenLayouts(angabe.Beschriftung, zugeordnet.Ziel.Rolle, layout)));
                }
            }
            else
            {
                // Candidates the result reports as undoable are neither assigned nor offered.
                if (ergebnis.KannRueckgaengig(angabe))
                {
                    continue;
                }
                List<(AngabenZiel Ziel, AngabenArt[] Art, Regex Wort)> infrage = Ziele.Where(z => z.Wort.IsMatch(angabe.Beschriftung)).ToList();
                // When no target pattern matches the label, a Nummer candidate gets no targets at
                // all, while any other kind is tried against every target. Targets are then kept
                // only if they accept the candidate's kind. A label matching the delivery pattern
                // stays limited to targets using that same Regex instance.
                List<AngabenZiel> ziele = (infrage.Count > 0 || angabe.Art == AngabenArt.Nummer ? infrage : Ziele.ToList())
                    .Where(z => z.Art.Contains(angabe.Art)
                        && (!lieferung.IsMatch(angabe.Beschriftung) || z.Wort == lieferung))
                    .Select(z => z.Ziel).ToList();
                // An offer needs at least one remaining target, and a second candidate at a
                // position Intervall.Gleich considers equal to an existing offer is dropped.
                if (ziele.Count > 0 && angebote.All(a => !Intervall.Gleich(a.Stelle, hier)))
                {
                    angebote.Add(new AngabenAngebot(angabe.Beschriftung, angabe.Wert, angabe.Art,
                        hier,
                        ziele));
                }
            }
        }
        return (angebote, zuordnungen);
    }

    /// <summary>
    /// Removes all whitespace and lowercases invariantly, for example " Re-Nr 12 " becomes
    /// "re-nr12".
    /// </summary>
    private static string Kompakt(string text) => Regex.Replace(text, @"\s+", string.Empty).ToLowerInvariant();

    /// <summary>Eine grüne Fälligkeit ohne Zahlungsziel wird zur Frage, sobald der Beleg passende Angaben anbietet.</summary>
    internal static IReadOnlyList<PruefFeld> MitFaelligkeitsFrage(IReadOnlyList<PruefFeld> felder, IReadOnlyList<AngabenAngebot> angebote)
    {
        // Nur Angebote, die zur Fälligkeit passen
        List<AngabenAngebot> daten = angebote.Where(a => a.Ziele.Any(z => z.Feld == "Faelligkeit")).ToList();
        // Without any offer aimed at Faelligkeit the same list instance is returned unchanged.
        if (daten.Count == 0)
        {
            return felder;
        }
        // Only an automatically filled, green Faelligkeit whose hint starts with that exact text
        // becomes a yellow question built from the due-date offers; every other field passes
        // through, and the record copy leaves the input untouched.
        return felder.Select(f => f.Schluessel == "Faelligkeit" && f.Ampel == Ampel.Gruen
                && f.Herkunft == FeldHerkunft.Automatisch
                && f.Hinweis.StartsWith("kein Zahlungsziel auf dem Beleg", StringComparison.Ordinal)
            ? f with { Ampel = Ampel.Gelb, Hinweis = FaelligkeitFrage(daten) }
            : f).ToList();
    }

    /// <summary>„Keine Angabe" – das Feld bleibt leer, nur die Antwort wird gemerkt.</summary>
    public string KeineAngabe(WartenderBeleg beleg, AngabenAngebot angebot)
    {
        // Only the offer is checked for null; a null beleg fails on the next line instead.
        ArgumentNullException.ThrowIfNull(angebot);
        // The key is the prefix plus the offer's key, with an empty value and a zero position, and
        // GibtEsNicht marks the answer as "no value" rather than a value to use.
        BelegKorrekturen.Setze(beleg.PdfPfad, new FeldKorrektur(KeineAngabePraefix + angebot.Schluessel, string.Empty, 0, 0, 0) { GibtEsNicht = true });
        return null;
    }

    /// <summary>Der Anzeigetext einer „Keine Angabe"-Korrektur aus ihrem Feldschlüssel.</summary>
    internal static string KeineAngabeText(string feld)
    {
        // Cuts the prefix off; a key shorter than the prefix throws.
        string angabe = feld[KeineAngabePraefix.Length..];
        int trenner = angabe.LastIndexOf('|');
        // Splits at the last '|': for the remainder "Lieferung|Datum" the text starts with the
        // quoted "Lieferung" followed by "Datum". Without a '|' the remainder is shown as it
        // stands.
        return trenner < 0 ? angabe : $"„{angabe[..trenner]}“ {angabe[(trenner + 1)..]}: keine der angebotenen Angaben – Nur dieser Beleg";
    }

    /// <summary>Die Stelle einer schon vorhandenen Angabe – eine andere Beschriftung zeigt auf denselben Fund.</summary>
    private static Markierung GelernteStelle(VerarbeitungsErgebnis ergebnis, LexikonRolle rolle, DateTime wert)
    {
        // The default DateTime counts as "no value", and null is returned without searching.
        if (wert != default)
        {
            // Die gelernte Kopfangabe derselben Rolle mit demselben Datum nennt die Stelle.
            Markierung stelle = ergebnis.GelernteKopfAngaben.Where(g => g.Rolle == rolle
                && RechnungsExtraktor.ParseDatum(g.Angabe.Wert) is { } f && f.Date == wert.Date)
                .Select(g => new Markierung(g.Angabe.Seite, g.Angabe.X, g.Angabe.Y, g.Angabe.Breite, g.Angabe.Hoehe))
                .FirstOrDefault();
            if (stelle is not null)
            {
                return stelle;
            }
        }
        return null;
    }

    /// <summary>Ein angekreuzter Wert ist von Hand gesetzt – PDF/UBL, XRechnung und E-Mail kommen ihm nach.</summary>
    public string SetzeFeldWert(WartenderBeleg beleg, string feld, string wert)
    {
        // A field handled as payment amount returns that result directly and skips all further
        // checks.
        string zahlung = ZahlbetragStattGesamt(beleg, feld, wert);
        if (zahlung is not null)
        {
            return zahlung;
        }
        if (feld == "Lieferanschrift")
        {
            return SetzeLieferanschrift(beleg, wert);
        }
        // Header fields collapse every whitespace run to one space, so "  30.09.2026 " is stored
        // as "30.09.2026".
        if (KlickKorrektur.IstKopfFeld(feld))
        {
            string text = Regex.Replace(wert ?? string.Empty, @"\s+", " ").Trim();
            if (text.Length == 0)
            {
                return "Bitte einen Wert eintragen – oder „Weglassen“ wählen.";
            }
            bool datumsFeld = feld is "LieferDatum" or "Leistungszeitraum" or "Faelligkeit";
            // Every date field accepts a single date. Leistungszeitraum and LieferDatum also
            // accept anything KopfDatenErkenner.LeseZeitraum can read as a range, while
            // Faelligkeit needs a single date.
            if (datumsFeld && RechnungsExtraktor.ParseDatum(text) is null
                && !(feld is "Leistungszeitraum" or "LieferDatum" && KopfDatenErkenner.LeseZeitraum(text) is not null))
            {
                return "„" + text + "“ ist kein Datum (z. B. 30.09.2026).";
            }
            // Stored under the key KlickKorrektur.KorrekturSchluessel derives, with a zero
            // position.
            BelegKorrekturen.Setze(beleg.PdfPfad, new FeldKorrektur(KlickKorrektur.KorrekturSchluessel(feld), text, 0, 0, 0));
            return null;
        }
        // Every other field must be showable and also parse as a RegionRolle name; Enum.TryParse
        // also accepts numeric text.
        if (!KlickKorrektur.IstZeigbar(feld) || !Enum.TryParse(feld, out RegionRolle rolle))
        {
            return "Das Feld „" + feld + "“ lässt sich hier nicht setzen.";
        }
        // A non-null message from the role-specific value check is passed back unchanged and
        // nothing is stored.
        string unrecht = BelegKorrekturen.PruefeWert(rolle, wert);
        if (unrecht is not null)
        {
            return unrecht;
        }
        // A tax sum must additionally fit a tax rate of the document.
        if (rolle == RegionRolle.SteuerSumme && SteuersatzGehtNicht(beleg, wert) is { } falschSatz)
        {
            return falschSatz;
        }
        // The stored value is whitespace-normalised, while the log line below quotes the raw
        // input.
        BelegKorrekturen.Setze(beleg.PdfPfad, new FeldKorrektur(feld, Regex.Replace(wert ?? string.Empty, @"\s+", " ").Trim(), 0, 0, 0));
        // The profile scope is disposed right after the log line, so only this entry is tagged
        // with the profile.
        using (Protokoll.FuerProfil(beleg.ProfilName))
        {
            Protokoll.Info($"Prueffenster: {feld} = '{wert}' manuell gesetzt (nur {Path.GetFileName(beleg.PdfPfad)}).");
        }
        return null;
    }

    /// <summary>Ein Wert ohne Fundstelle wird nach dem Vergleich mit dem Beleg bestätigt.</summary>
    public string BestaetigeUnbelegt(WartenderBeleg beleg, PruefFeld feld)
    {
        ArgumentNullException.ThrowIfNull(feld);
        // Only a field the assessment counts as unbacked by a location on the document can be
        // confirmed; any other field must be changed instead.
        if (!PruefBewertung.IstUnbelegt(feld))
        {
            return "Dieser Wert lässt sich so nicht bestätigen – bitte ändern statt bestätigen.";
        }
        BelegKorrekturen.Setze(beleg.PdfPfad, new FeldKorrektur(BestaetigtFeld(feld), BestaetigtWert(feld), 0, 0, 0));
        using (Protokoll.FuerProfil(beleg.ProfilName))
        {
            Protokoll.Info($"Prüffenster: {feld.Bezeichnung} mit dem Beleg verglichen und bestätigt (nur {Path.GetFileName(beleg.PdfPfad)}).");
        }
        return null;
    }

    /// <summary>Die Lieferanschrift von Hand, als „Name, Straße, PLZ Ort“.</summary>
    private static string SetzeLieferanschrift(WartenderBeleg beleg, string wert)
    {
        string text = Regex.Replace(wert ?? string.Empty, @"\s+", " ").Trim();
        if (text.Length == 0)
        {
            return "Bitte die Lieferanschrift eintragen – oder „Weglassen“ wählen.";
        }
        // The text has to be readable as an address by LieferanschriftErkenner; otherwise the
        // expected comma-separated form is shown.
        if (LieferanschriftErkenner.AusText(text) is null)
        {
            return "Bitte Name, Straße und PLZ Ort durch Komma getrennt eintragen (z. B. Muster GmbH, Hauptstr. 1, 12345 Musterstadt).";
        }
        BelegKorrekturen.Setze(beleg.PdfPfad, new FeldKorrektur("Lieferanschrift", text, 0, 0, 0));
        using (Protokoll.FuerProfil(beleg.ProfilName))
        {
            Protokoll.Info($"Prueffenster: Lieferanschrift = '{text}' bestätigt bzw. eingetragen (nur {Path.GetFileName(beleg.PdfPfad)}).");
        }
        return null;
    }

    /// <summary>
    /// Runs the check after the correction has already been written, and if the check returns a
    /// message or throws, it puts the earlier correction back, or removes the field when there was
    /// none.
    /// </summary>
    private static string PruefeOderNimmZurueck(WartenderBeleg beleg, string feld, FeldKorrektur vorher,
        Func<string> pruefe)
    {
        void Zurueck()
        {
            if (vorher is not null)
            {
                BelegKorrekturen.Setze(beleg.PdfPfad, vorher);
            }
            else
            {
                BelegKorrekturen.Entferne(beleg.PdfPfad, feld);
            }
        }
        string unrecht;
        try
        {
            unrecht = pruefe();
        }
        catch
        {
            Zurueck();
            // Rethrows the original exception after the rollback, keeping its stack trace.
            throw;
        }
        // A returned message also triggers the rollback; on success the new correction stays.
        if (unrecht is not null)
        {
            Zurueck();
        }
        return unrecht;
    }

    /// <summary>Die Steuer des ganzen Beleges – von Anfang an die Frage des Prüffensters.</summary>
    public string SetzeSteuerFuerBeleg(WartenderBeleg beleg, Steuerkategorie kategorie, decimal satz,
        string befreiungsgrund = null)
    {
        // Rejects values cast into the enum that name no member.
        if (!Enum.IsDefined(kategorie))
        {
            return "Unbekannte Steuerart.";
        }
        // A standard rate must lie above 0 and at most 30: 19 passes, while 0 and 30.5 are
        // refused.
        if (kategorie == Steuerkategorie.Standard && satz is <= 0 or > 30)
        {
            return "Bitte einen Steuersatz über 0 und bis 30 % angeben – ohne Umsatzsteuer bitte die Steuerart wählen.";
        }
        // Every other category stores rate 0, and only those categories keep an exemption reason.
        if (kategorie != Steuerkategorie.Standard)
        {
            satz = 0;
        }
        // The current BelegSteuer correction, or null, is kept for a possible rollback.
        FeldKorrektur vorher = BelegKorrekturen.Lade(beleg.PdfPfad).FirstOrDefault(k => k.Feld == "BelegSteuer");
        BelegKorrekturen.Setze(beleg.PdfPfad, new FeldKorrektur("BelegSteuer",
            BelegKorrekturen.BelegSteuerWert(kategorie, satz, kategorie == Steuerkategorie.Standard ? null : befreiungsgrund), 0, 0, 0));
        // The result is rebuilt with the new correction already in place, so the check sees the
        // tax just chosen.
        string unrecht = PruefeOderNimmZurueck(beleg, "BelegSteuer", vorher, () => PruefeSteuerFuerBeleg(Erzeuge(beleg).Ergebnis));
        if (unrecht is not null)
        {
            return unrecht;
        }
        using (Protokoll.FuerProfil(beleg.ProfilName))
        {
            // The rate is written with at most two decimals and no trailing zeros, so 19 appears
            // as "19".
            Protokoll.Info($"Prüffenster: Steuer für den Beleg „{SteuerkategorieText.Anzeige(kategorie)}“ {satz:0.##} % (nur {Path.GetFileName(beleg.PdfPfad)}).");
        }
        return null;
    }

    /// <summary>Die Zahlungsart eines Beleges – Gutschriften und Rechnungskorrekturen zahlt der Kunde nicht.</summary>
    public string WaehleZahlungsart(WartenderBeleg beleg, Zahlungsart zahlungsart)
    {
        if (!Enum.IsDefined(zahlungsart))
        {
            return "Unbekannte Zahlungsart.";
        }
        // When no result or invoice can be built, the check is skipped and the choice is stored.
        Invoice rechnung = Erzeuge(beleg).Ergebnis?.Rechnung;
        if (rechnung is not null && rechnung.IstKorrekturbeleg)
        {
            return "Eine " + (rechnung.Belegart == Belegart.Gutschrift ? "Gutschrift" : "Rechnungskorrektur")
                + " zahlt der Kunde nicht – die Zahlung lässt sich nur bei Rechnungen wählen.";
        }
        BelegKorrekturen.Setze(beleg.PdfPfad, new FeldKorrektur("Zahlungsart", zahlungsart.ToString(), 0, 0, 0));
        using (Protokoll.FuerProfil(beleg.ProfilName))
        {
            Protokoll.Info($"Prüffenster: Zahlung „{ZahlungsartText(zahlungsart)}“ gewählt (nur {Path.GetFileName(beleg.PdfPfad)}).");
        }
        return null;
    }

    /// <summary>Der Anzeigetext einer Zahlungsart.</summary>
    public static string ZahlungsartText(Zahlungsart zahlungsart) => zahlungsart switch
    {
        Zahlungsart.Ueberweisung => "Überweisung",
        Zahlungsart.Lastschrift => "Lastschrift",
        _ => "bereits bezahlt",
    };
}
