using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Pipeline;

/// <summary>
/// Manuelle Korrektur einzelner erkannter Felder eines Belegs.
///
/// Format: eine JSON-Datei neben dem Archiv-PDF. Das Archiv-PDF selbst bleibt unverändert - ob und
/// welche Korrektur vorliegt, steht in dieser Datei. Nach dem Extraktionslauf werden die Korrekturen
/// über das Ergebnis gelegt (<see cref="WendeAn"/>). Daneben führt der Beleg ein Protokoll der
/// Positions-Änderungen (<see cref="PositionsAenderung"/>).
/// </summary>
public static class BelegKorrekturen
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Kopf-Felder, die sich von Hand ergänzen lassen.</summary>
    public static readonly string[] KopfFelder =
    [
        "KundenNummer", "AuftragsNummer", "BestellReferenz", "VertragsReferenz",
        "ProjektReferenz", "LieferscheinNummer", "Kostenstelle", "Leistungsdatum",
        "Faelligkeit", "Lieferanschrift", "ReferenzDatum", "Rundung"
    ];

    /// <summary>Präfix der Feldnamen, die den Steuersatz eines Zu-/Abschlags korrigieren.</summary>
    public const string ZuAbschlagSatzPraefix = "ZuAbschlagSatz:";

    public const string ZahlungsartFeld = "Zahlungsart";

    public const string VorauszahlungFeld = "Vorauszahlung";

    /// <summary>Präfix der Feldnamen, die eine einzelne Vorauszahlung verwerfen.</summary>
    public const string KeinAbschlagPraefix = "Vorauszahlung:";

    public const string BelegSteuerFeld = "BelegSteuer";

    public const string KeinLangtext = "(kein Langtext)";

    /// <returns>Die Datei zu <paramref name="pdf"/> (gibt sie nicht).</returns>
    public static string DateiFuer(string pdf) => Path.ChangeExtension(pdf, ".korrekturen.json");

    /// <summary>Die Korrekturen zum PDF - leer, wenn keine Datei existiert oder sie nicht lesbar ist.</summary>
    public static IReadOnlyList<FeldKorrektur> Lade(string pdf)
    {
        string datei = DateiFuer(pdf);
        if (!File.Exists(datei)) return Array.Empty<FeldKorrektur>();

        try
        {
            // A file holding the JSON literal null deserializes to null and is treated as an empty
            // list.
            return JsonSerializer.Deserialize<List<FeldKorrektur>>(File.ReadAllText(datei)) ?? [];
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // Eine beschädigte Korrektur-Datei darf den Prüflauf nicht abbrechen.
            Protokoll.Warnung($"Korrekturen zu '{Path.GetFileName(pdf)}' nicht lesbar ({ex.Message}) – werden ignoriert.");
            return Array.Empty<FeldKorrektur>();
        }
    }

    /// <summary>Eine Korrektur anlegen oder ein Feld erneut korrigieren.</summary>
    public static void Setze(string pdf, FeldKorrektur korrektur)
    {
        // Any earlier entry for the same field name (ordinal, case-sensitive) is dropped first, so
        // the file holds at most one correction per field. The new one is appended at the end,
        // which matters to readers that take the last match.
        var bisher = Lade(pdf).Where(k => !string.Equals(k.Feld, korrektur.Feld, StringComparison.Ordinal)).ToList();
        bisher.Add(korrektur);
        DateiSicher.SchreibeText(DateiFuer(pdf), JsonSerializer.Serialize(bisher, Json));
    }

    /// <summary>Eine Korrektur zu einem Feld aufheben - ist es die letzte, wird die Datei gelöscht.</summary>
    public static void Entferne(string pdf, string feld)
    {
        var bisher = Lade(pdf).Where(k => !string.Equals(k.Feld, feld, StringComparison.Ordinal)).ToList();
        // If no corrections remain, the file is deleted rather than written as an empty list, so
        // an existing file always holds at least one entry.
        if (bisher.Count == 0) { Loesche(pdf); return; }
        DateiSicher.SchreibeText(DateiFuer(pdf), JsonSerializer.Serialize(bisher, Json));
    }

    /// <summary>Ersetzt alle Korrekturen des Belegs; eine leere Liste löscht die Datei.</summary>
    public static void SetzeAlle(string pdf, IReadOnlyList<FeldKorrektur> korrekturen)
    {
        if (korrekturen.Count == 0) { Loesche(pdf); return; }
        DateiSicher.SchreibeText(DateiFuer(pdf), JsonSerializer.Serialize(korrekturen, Json));
    }

    public static void Loesche(string pdf)
    {
        string datei = DateiFuer(pdf);
        if (File.Exists(datei)) File.Delete(datei);
    }

    /// <summary>Verschiebt die Korrekturdateien zusammen mit dem Beleg.</summary>
    public static void Verschiebe(string vonPdf, string nachPdf)
    {
        // Feld-Korrekturen, das Positions-Protokoll und die alten Positionsdateien wandern mit dem Beleg mit.
        foreach ((string von, string nach) in new[]
        {
            (DateiFuer(vonPdf), DateiFuer(nachPdf)),
            (ProtokollDateiFuer(vonPdf), ProtokollDateiFuer(nachPdf)),
            (AltePositionenDatei(vonPdf), AltePositionenDatei(nachPdf)),
            (AlteWerteDatei(vonPdf), AlteWerteDatei(nachPdf))
        })
            if (File.Exists(von))
                File.Move(von, nach, true);
    }

    /// <summary>
    /// Trägt die Korrekturen in ein Verarbeitungsergebnis ein.
    /// Liefert die berichtigten Rollen.
    /// </summary>
    public static IReadOnlyCollection<RegionRolle> WendeAn(VerarbeitungsErgebnis ergebnis,
        IEnumerable<FeldKorrektur> korrekturen)
    {
        var geaenderte = new List<RegionRolle>();
        var liste = korrekturen.ToList();
        // The date is captured before any correction is applied, so the pass after the loop can
        // tell whether a Belegdatum correction changed it and by how much.
        DateTime datumVorher = ergebnis.Rechnung.Datum;

        foreach (var k in liste)
        {
            if (k.Feld == nameof(VerarbeitungsErgebnis.OhnePositionstabelle))
            {
                // The flag is the inverse of GibtEsNicht. Marking the field "does not exist" sets
                // OhnePositionstabelle to false.
                ergebnis.OhnePositionstabelle = !k.GibtEsNicht;
                continue;
            }

            // Eine Regel ist keine Rolle: sie wirkt erst beim Druck.
            if (BelegRegeln.IstRegel(k.Feld)) continue;

            // Enum.TryParse is case-sensitive here and also accepts numeric strings. A field named
            // "3" would therefore be taken as the role with that value rather than as a header
            // field.
            if (!Enum.TryParse(k.Feld, out RegionRolle rolle))
            {
                // Ein Feld, das keine Rolle ist, gilt als Kopf-Feld; findet es kein Ziel,
                // landet der Name in KorrekturenOhneZiel.
                if (!WendeKopfFeldAn(ergebnis.Rechnung, k))
                    ergebnis.KorrekturenOhneZiel.Add(k.Feld);
                // Header fields are not added to geaenderte, and they leave the Nachfragen and the
                // fallback set alone.
                continue;
            }

            if (k.GibtEsNicht)
            {
                EntferneWert(ergebnis.Rechnung, rolle);
                ergebnis.ExtrahierteWerte.Remove(rolle);
            }
            else
            {
                // Die Steuersatz-Korrektur zieht die bereits übernommenen Sätze der Positionen,
                // Zu- und Abschläge mit.
                if (rolle == RegionRolle.Steuersatz)
                    SetzeSteuersatz(ergebnis.Rechnung, k.Wert,
                        ergebnis.ExtrahierteWerte.TryGetValue(rolle, out var alt) ? alt.Wert : null);

                UebernehmeWert(ergebnis.Rechnung, rolle, k.Wert);
                ergebnis.ExtrahierteWerte[rolle] = new ExtrahierterWert(k.Wert, k.Seite, k.X, k.Y, 1d);
            }

            // Die Antwort ist da: die Nachfrage zu dieser Rolle entfällt.
            ergebnis.Nachfragen.RemoveAll(n => n.Rolle == rolle);
            ergebnis.AusGenerischemFallback.Remove(rolle);
            geaenderte.Add(rolle);
        }

        // Die Fälligkeit hängt am Datum: wurde das Rechnungsdatum von Hand berichtigt, zieht sie mit.
        if (ergebnis.Rechnung.Datum != datumVorher)
            RechneFaelligkeitNeu(ergebnis, datumVorher, liste);

        // Unter einem von Hand gezeigten Kundennamen nach Straße und Ort suchen.
        SucheAnschriftUnterName(ergebnis, liste);

        // The surcharge and discount rates are applied last. An explicit per-line rate therefore
        // wins over the bulk change made by a Steuersatz correction, whatever the order in the
        // list.
        ergebnis.KorrekturenOhneZiel.UnionWith(WendeZuAbschlagSaetzeAn(ergebnis.Rechnung, liste));

        return geaenderte;
    }

    /// <summary>
    /// Ist der Kundenname von Hand an einer Stelle im PDF gezeigt, werden noch fehlende Straße und
    /// Postleitzahl/Ort unter dieser Stelle gesucht und als Nachfrage zur Prüfung vorgelegt.
    /// </summary>
    private static void SucheAnschriftUnterName(VerarbeitungsErgebnis ergebnis,
        IReadOnlyList<FeldKorrektur> korrekturen)
    {
        // Only the last matching correction counts, and only if it carries a page position (Seite
        // > 0). Typed names without a location give nothing to search under.
        var quelle = korrekturen.LastOrDefault(k => k.Feld == nameof(RegionRolle.Kundenname) && !k.GibtEsNicht
            && k.Seite > 0);
        if (quelle is null || ergebnis.Zeilen is null)
            return;

        var (strasse, plzOrt) = RechnungsExtraktor.AnschriftUnterName(ergebnis.Zeilen,
            quelle.Seite, quelle.X, quelle.Y);

        var kunde = ergebnis.Rechnung.Kunde;
        var ziele = new[]
        {
            (Rolle: RegionRolle.Kundenstrasse, Fundstelle: strasse, Offen: string.IsNullOrWhiteSpace(kunde.Strasse)),
            (Rolle: RegionRolle.KundenPlzOrt, Fundstelle: plzOrt, Offen: string.IsNullOrWhiteSpace(kunde.Plz) && string.IsNullOrWhiteSpace(kunde.Ort))
        };

        foreach (var (rolle, fundstelle, offen) in ziele)
        {
            // A finding is used only when the customer field is still empty. For PLZ/Ort, both Plz
            // and Ort must be blank.
            if (fundstelle is null || !offen)
                continue;

            // Eine eigene Korrektur zu diesem Feld geht dem Fund vor.
            if (korrekturen.Any(k => k.Feld == rolle.ToString()))
                continue;

            // Implausible findings, for example an unparsable PLZ/Ort, are dropped silently
            // instead of being offered for review.
            if (PruefeWert(rolle, fundstelle.Wert) != null)
                continue;

            UebernehmeWert(ergebnis.Rechnung, rolle, fundstelle.Wert);
            ergebnis.ExtrahierteWerte[rolle] = fundstelle;
            // Any earlier question for this role is replaced, so at most one question per role
            // comes from this search.
            ergebnis.Nachfragen.RemoveAll(n => n.Rolle == rolle);

            string bezeichnung = FeldKatalog.Feld(rolle.ToString())?.Bezeichnung ?? rolle.ToString();
            // The found value is applied at once but shown again as a question with its own
            // confidence, so staff still confirm it.
            ergebnis.Nachfragen.Add(new KonfidenzNachfrage(rolle,
                bezeichnung,
                FeldKatalog.Feld(rolle.ToString())?.Bt ?? string.Empty,
                fundstelle.Wert,
                fundstelle.Konfidenz,
                $"'{FeldKatalog.Feld(rolle.ToString())?.Bezeichnung ?? rolle.ToString()}' unter dem gezeigten Kundennamen gefunden: '{fundstelle.Wert}' – bitte prüfen.",
                fundstelle.Seite, fundstelle.X, fundstelle.Y, ergebnis.EingangsPdf, false)
            { Grund = fundstelle.Grund });
        }
    }

    /// <summary>Feldname für den Steuersatz eines Zu-/Abschlags nach seiner Nummer.</summary>
    public static string ZuAbschlagSatzFeld(bool abzug, int nummer)
        => ZuAbschlagSatzPraefix + (abzug ? "A" : "Z") + nummer.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Feldname für den Steuersatz eines Zu-/Abschlags nach Betrag und Bezeichnung, mit einem
    /// #-Zusatz bei gleichlautenden Zeilen; null, wenn es die Nummer nicht gibt.
    /// </summary>
    public static string? ZuAbschlagSatzFeld(Invoice rechnung, bool abzug, int nummer)
    {
        ArgumentNullException.ThrowIfNull(rechnung);

        var zeilen = abzug
            ? rechnung.Abzuege.Select(a => (Bezeichnung: OhneRaute(a.Bezeichnung), Betrag: a.Betrag)).ToList()
            : rechnung.Zuschlaege.Select(z => (Bezeichnung: OhneRaute(z.Bezeichnung), Betrag: z.Betrag)).ToList();
        if (nummer < 1 || nummer > zeilen.Count)
            return null;

        var zeile = zeilen[nummer - 1];
        // This counts identical rows (same cleaned name and amount) up to and including this one.
        // For two "Fracht" rows of 5.00, the first gives "ZuAbschlagSatz:Z|5.00|Fracht" and the
        // second "ZuAbschlagSatz:Z|5.00|Fracht#2".
        int doppel = zeilen.Take(nummer).Count(t => t.Bezeichnung == zeile.Bezeichnung && t.Betrag == zeile.Betrag);
        // Matching later compares these strings exactly. The decimal's scale is part of the key,
        // so 5.00 and 5.0 do not match.
        return ZuAbschlagSatzPraefix + (abzug ? "A" : "Z") + "|" + zeile.Betrag.ToString(CultureInfo.InvariantCulture)
            + "|" + zeile.Bezeichnung
            + (doppel > 1 ? "#" + doppel.ToString(CultureInfo.InvariantCulture) : string.Empty);
    }

    /// <summary>Die Bezeichnung ohne die Zeichen, die in der Kennung eine Bedeutung haben (# und |).</summary>
    private static string OhneRaute(string bezeichnung) => bezeichnung.Trim().Replace("#", "Nr.", StringComparison.Ordinal)
        .Replace("|", "/", StringComparison.Ordinal);

    /// <summary>Die Kennung eines Zu-/Abschlags - (Abzug, Bezeichnung, Betrag); null, wenn keine.</summary>
    public static (bool Abzug, string Bezeichnung, decimal Betrag)? LeseZuAbschlagSatzKennung(string feld)
    {
        // This expects the form "ZuAbschlagSatz:" + 'A' or 'Z' + '|' + amount + '|' + name, with
        // an optional "#n". The short number form ("ZuAbschlagSatz:A3") fails the '|' check here
        // and is read by LeseZuAbschlagSatzFeld.
        if (!feld.StartsWith(ZuAbschlagSatzPraefix, StringComparison.Ordinal) || feld.Length < ZuAbschlagSatzPraefix.Length + 2
            || feld[ZuAbschlagSatzPraefix.Length] is not ('A' or 'Z') || feld[ZuAbschlagSatzPraefix.Length + 1] != '|')
            return null;

        // The split is limited to two parts, so the amount is everything up to the second '|'.
        var teile = feld[(ZuAbschlagSatzPraefix.Length + 2)..].Split('|', 2);
        if (teile.Length != 2 || !decimal.TryParse(teile[0], NumberStyles.Number, CultureInfo.InvariantCulture, out var betrag))
            return null;

        int raute = teile[1].LastIndexOf('#');
        // The suffix is only stripped when '#' is not the first character and what follows is an
        // integer. Otherwise the whole rest counts as the name.
        string bezeichnung = raute > 0 && int.TryParse(teile[1][(raute + 1)..], out _) ? teile[1][..raute] : teile[1];
        return (feld[ZuAbschlagSatzPraefix.Length] == 'A', bezeichnung, betrag);
    }

    /// <summary>Die Art und Nummer eines Zu-/Abschlag-Feldes (Nummer ab 1); null, wenn keins.</summary>
    public static (bool Abzug, int Nummer)? LeseZuAbschlagSatzFeld(string feld)
    {
        if (!feld.StartsWith(ZuAbschlagSatzPraefix, StringComparison.Ordinal) || feld.Length <= ZuAbschlagSatzPraefix.Length + 1
            || feld[ZuAbschlagSatzPraefix.Length] is not ('A' or 'Z')
            || !int.TryParse(feld[(ZuAbschlagSatzPraefix.Length + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int nummer) || nummer <= 0)
            return null;

        return (feld[ZuAbschlagSatzPraefix.Length] == 'A', nummer);
    }

    /// <summary>
    /// Setzt die von Hand korrigierten Steuersätze der Zu-/Abschläge. Liefert die Feldnamen, die
    /// keinem Zu-/Abschlag zugeordnet werden konnten.
    /// </summary>
    public static IReadOnlyList<string> WendeZuAbschlagSaetzeAn(Invoice rechnung, IEnumerable<FeldKorrektur> korrekturen)
    {
        var nichtZugeordnet = new List<string>();
        foreach (var k in korrekturen.Where(k => !k.GibtEsNicht))
        {
            // Corrections whose value is not an invariant-culture number are skipped without being
            // reported as unassigned.
            if (!decimal.TryParse(k.Wert, NumberStyles.Number, CultureInfo.InvariantCulture, out var satz)) continue;

            // The key form is tried first. A key never parses as the number form, because its
            // third character is '|'.
            if (LeseZuAbschlagSatzKennung(k.Feld) is { } kennung)
            {
                int anzahl = kennung.Abzug ? rechnung.Abzuege.Count : rechnung.Zuschlaege.Count;
                bool zugeordnet = false;
                // The loop does not stop at the first match. Because duplicates carry distinct
                // "#n" suffixes, at most one row produces the same key.
                for (int n = 1; n <= anzahl; n++)
                {
                    if (ZuAbschlagSatzFeld(rechnung, kennung.Abzug, n) != k.Feld) continue;

                    zugeordnet = true;
                    if (kennung.Abzug)
                        rechnung.Abzuege[n - 1].Steuersatz = satz;
                    else
                        rechnung.Zuschlaege[n - 1].Steuersatz = satz;
                }

                if (!zugeordnet)
                    nichtZugeordnet.Add(k.Feld);

                continue;
            }

            if (LeseZuAbschlagSatzFeld(k.Feld) is { } feldNummer)
            {
                // A number beyond the current row count, for example after a row vanished on
                // re-extraction, is reported as unassigned instead of hitting another row.
                if (feldNummer.Abzug && feldNummer.Nummer <= rechnung.Abzuege.Count)
                    rechnung.Abzuege[feldNummer.Nummer - 1].Steuersatz = satz;
                else if (!feldNummer.Abzug && feldNummer.Nummer <= rechnung.Zuschlaege.Count)
                    rechnung.Zuschlaege[feldNummer.Nummer - 1].Steuersatz = satz;
                else
                    nichtZugeordnet.Add(k.Feld);
            }
        }
        return nichtZugeordnet;
    }

    /// <summary>Rechnet die Fälligkeit nach einem geänderten Rechnungsdatum neu - es sei denn, sie ist selbst von Hand gesetzt.</summary>
    private static void RechneFaelligkeitNeu(VerarbeitungsErgebnis ergebnis, DateTime datumVorher,
        IReadOnlyList<FeldKorrektur> korrekturen)
    {
        // Only a valid hand-set due date blocks the recalculation. A "does not exist" correction
        // for Faelligkeit does not block it.
        if (korrekturen.Any(k => k.Feld == "Faelligkeit" && !k.GibtEsNicht))
            return;

        var rechnung = ergebnis.Rechnung;

        if (ergebnis.Zeilen is { } zeilen)
        {
            // When text lines exist, the payment term is detected again relative to the new date.
            // The fallback is the longest cash-discount period. If neither applies, the due date
            // is cleared to default.
            DateTime? zielaufloesung = ZahlungsZielErkenner.Erkenne(zeilen, rechnung.Datum);
            if (zielaufloesung is null && rechnung.Skonti.Count > 0)
                zielaufloesung = rechnung.Datum.AddDays(rechnung.Skonti.Max(s => s.Tage));
            rechnung.FaelligkeitsDatum = zielaufloesung ?? default;
        }
        else if (datumVorher != default && rechnung.FaelligkeitsDatum != default)
        {
            // Without text lines, the old distance is kept. A date of 1 March due on 31 March,
            // moved to 5 March, becomes due on 4 April. Both old values must be set, otherwise
            // nothing changes.
            rechnung.FaelligkeitsDatum = rechnung.Datum + (rechnung.FaelligkeitsDatum - datumVorher);
        }
    }

    /// <summary>Ob die Steuersumme von Hand gesetzt ist.</summary>
    public static bool SteuerVonHand(IEnumerable<FeldKorrektur> korrekturen)
        => korrekturen.Any(k => k.Feld == "SteuerSumme" && !k.GibtEsNicht);

    /// <summary>
    /// Zieht jeden Satz, der dem bisher gelesenen entspricht, auf den von Hand gesetzten. Ist kein
    /// Satz gelesen, gilt der einzige Satz der Rechnung; trägt sie mehrere, bleibt alles, wie es ist.
    /// </summary>
    private static void SetzeSteuersatz(Invoice rechnung, string wert, string? gelesen)
    {
        // An unparsable new rate changes nothing at all.
        if (RechnungsExtraktor.ParseSteuersatz(wert) is not { } neu) return;

        decimal? alt = gelesen != null ? RechnungsExtraktor.ParseSteuersatz(gelesen) : null;
        if (alt is null)
        {
            var saetze = Saetze(rechnung).ToList();
            // With zero or several distinct rates, it is unclear which one the correction means,
            // so all rates stay as they are.
            if (saetze.Count != 1) return;
            alt = saetze[0];
        }

        // The rates are compared as parsed decimals, so "19" and "19,0 %" count as equal if the
        // parser maps both to 19.
        if (alt == neu) return;

        // Only entries carrying exactly the old rate move. Lines with other rates keep theirs.
        foreach (var p in rechnung.Positionen.Where(p => p.Steuersatz == alt))
            p.Steuersatz = neu;
        foreach (var z in rechnung.Zuschlaege.Where(z => z.Steuersatz == alt))
            z.Steuersatz = neu;
        foreach (var a in rechnung.Abzuege.Where(a => a.Steuersatz == alt))
            a.Steuersatz = neu;
    }

    /// <summary>Die verschiedenen Steuersätze der Positionen, Zu- und Abschläge.</summary>
    public static IEnumerable<decimal> Saetze(Invoice rechnung)
        => rechnung.Positionen.Select(p => p.Steuersatz)
            .Concat(rechnung.Zuschlaege.Select(z => z.Steuersatz))
            .Concat(rechnung.Abzuege.Select(a => a.Steuersatz))
            .Distinct();

    /// <summary>Feldname, der eine einzelne Vorauszahlung verwirft (Betrag, Referenz, Datum).</summary>
    public static string KeinAbschlagFeld(Vorauszahlung vorauszahlung)
    {
        ArgumentNullException.ThrowIfNull(vorauszahlung);

        // The key is amount | reference | date. The reference is cleaned like surcharge names, and
        // the date is left empty when missing. 500.00 with reference "R1" and no date gives
        // "Vorauszahlung:500.00|R1|".
        return KeinAbschlagPraefix + vorauszahlung.Betrag.ToString(CultureInfo.InvariantCulture) + "|"
            + vorauszahlung.ReferenzNummer.Trim().Replace("|", "/", StringComparison.Ordinal).Replace("#", "Nr.", StringComparison.Ordinal)
            + "|" + (vorauszahlung.Datum?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty);
    }

    /// <summary>Der Betrag aus einem Vorauszahlungs-Feldnamen; null, wenn keiner.</summary>
    public static decimal? KeinAbschlagBetrag(string feld)
    {
        if (!feld.StartsWith(KeinAbschlagPraefix, StringComparison.Ordinal)
            || !decimal.TryParse(feld[KeinAbschlagPraefix.Length..].Split('#')[0].Split('|')[0],
                NumberStyles.Number, CultureInfo.InvariantCulture, out var betrag))
            return null;

        return betrag;
    }

    /// <summary>Der Wert einer Beleg-Steuer-Korrektur: Kategorie;Satz;Grund.</summary>
    public static string BelegSteuerWert(Steuerkategorie kategorie, decimal satz, string? grund)
        => string.Join(";", kategorie.ToString(), satz.ToString(CultureInfo.InvariantCulture),
            (grund ?? string.Empty).Replace(';', ',').Trim());

    /// <summary>Die letzte Beleg-Steuer-Korrektur; null, wenn keine oder nicht lesbar.</summary>
    public static (Steuerkategorie Kategorie, decimal Satz, string Grund)? LeseBelegSteuer(IEnumerable<FeldKorrektur> korrekturen)
    {
        // Only the last non-negated BelegSteuer correction counts. The split is limited to three
        // parts, so everything after the second ';' is the reason.
        string[]? teile = korrekturen.LastOrDefault(k => k.Feld == BelegSteuerFeld && !k.GibtEsNicht)?.Wert.Split(';', 3);
        // Enum.IsDefined rejects numeric strings that TryParse accepts but that name no category.
        if (teile is null || teile.Length != 3
            || !Enum.TryParse(teile[0], out Steuerkategorie kategorie) || !Enum.IsDefined(kategorie)
            || !decimal.TryParse(teile[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var satz))
            return null;

        return (kategorie, satz, teile[2]);
    }

    /// <summary>Setzt die Steuer für den ganzen Beleg, wenn eine Korrektur sie vorgibt.</summary>
    public static bool WendeBelegSteuerAn(Invoice rechnung, IEnumerable<FeldKorrektur> korrekturen)
    {
        if (LeseBelegSteuer(korrekturen) is not { } steuer)
            return false;

        rechnung.SetzeSteuerFuerBeleg(steuer.Kategorie, steuer.Satz, steuer.Grund);
        return true;
    }

    /// <summary>
    /// Wendet die Korrektur eines Kopf-Feldes an. Liefert false, wenn die zu verwerfende
    /// Vorauszahlung nicht gefunden wurde.
    /// </summary>
    public static bool WendeKopfFeldAn(Invoice rechnung, FeldKorrektur korrektur)
    {
        // A negated correction turns into an empty value, so plain text header fields are cleared
        // by "does not exist".
        string wert = korrektur.GibtEsNicht ? string.Empty : korrektur.Wert.Trim();

        if (korrektur.GibtEsNicht && KeinAbschlagBetrag(korrektur.Feld) is { } abschlag)
        {
            // The suffix is cut off before comparing. With a full key the match is exact. A bare
            // amount matches the first prepayment of that amount.
            string kennung = korrektur.Feld.Split('#')[0];
            bool mitKennung = kennung.Contains('|', StringComparison.Ordinal);
            var vorauszahlung = rechnung.Vorauszahlungen.FirstOrDefault(v =>
                mitKennung ? KeinAbschlagFeld(v) == kennung : v.Betrag == abschlag);
            if (vorauszahlung is null)
                return false;

            // Only one prepayment goes per correction, even if several match.
            rechnung.Vorauszahlungen.Remove(vorauszahlung);
            return true;
        }

        switch (korrektur.Feld)
        {
            case VorauszahlungFeld:
                // Setting the field to a value does nothing. Only "does not exist" clears all
                // prepayments.
                if (korrektur.GibtEsNicht)
                    rechnung.Vorauszahlungen.Clear();
                break;
            case BelegSteuerFeld:
                // Only this one correction is passed, so LeseBelegSteuer sees it alone and a
                // negated one is ignored.
                WendeBelegSteuerAn(rechnung, new[] { korrektur });
                break;
            case ZahlungsartFeld:
                // The open payment question is cleared only when a defined payment method was
                // actually set.
                if (!korrektur.GibtEsNicht && Enum.TryParse(wert, out Zahlungsart zahlungsart) && Enum.IsDefined(zahlungsart))
                {
                    rechnung.Zahlungsart = zahlungsart;
                    rechnung.ZahlungsNachfrage = string.Empty;
                }
                break;
            case "KundenNummer":
                rechnung.KundenNummer = wert;
                break;
            case "AuftragsNummer":
                rechnung.AuftragsNummer = wert;
                break;
            case "BestellReferenz":
                rechnung.BestellReferenz = wert;
                break;
            case "VertragsReferenz":
                rechnung.VertragsReferenz = wert;
                break;
            case "ProjektReferenz":
                rechnung.ProjektReferenz = wert;
                break;
            case "LieferscheinNummer":
                rechnung.LieferscheinNummer = wert;
                break;
            case "Kostenstelle":
                rechnung.Kostenstelle = wert;
                break;
            case "Lieferanschrift":
                // Unreadable address text leaves the existing delivery address untouched.
                if (korrektur.GibtEsNicht)
                    rechnung.Lieferanschrift = null;
                else if (LieferanschriftErkenner.AusText(wert) is { } anschrift)
                    rechnung.Lieferanschrift = anschrift;
                break;
            case "Leistungsdatum":
                if (korrektur.GibtEsNicht)
                {
                    rechnung.LeistungVon = default;
                    rechnung.LeistungBis = default;
                    rechnung.LeistungszeitraumAbgeleitet = false;
                }
                else if (KopfDatenErkenner.LeseZeitraum(wert) is { } zeitraum)
                {
                    var (von, bis) = zeitraum;
                    rechnung.LeistungVon = von;
                    rechnung.LeistungBis = bis;
                    rechnung.LeistungszeitraumAbgeleitet = false;
                    // Ein Lieferdatum außerhalb des Zeitraums passt nicht mehr dazu.
                    if (rechnung.LieferDatum != default
                        && (rechnung.LieferDatum.Date < von.Date || rechnung.LieferDatum.Date > bis.Date))
                        rechnung.LieferDatum = default;
                }
                else if (RechnungsExtraktor.ParseDatum(wert) is { } lieferDatum)
                {
                    // A single date becomes the delivery date and clears any period.
                    rechnung.LieferDatum = lieferDatum;
                    rechnung.LeistungVon = default;
                    rechnung.LeistungBis = default;
                    rechnung.LeistungszeitraumAbgeleitet = false;
                }
                break;
            case "Faelligkeit":
                // A negated Faelligkeit is ignored and leaves the extracted due date as it is.
                if (!korrektur.GibtEsNicht && RechnungsExtraktor.ParseDatum(wert) is { } faellig)
                    rechnung.FaelligkeitsDatum = faellig;
                break;
            case "Rundung":
                if (korrektur.GibtEsNicht)
                    rechnung.Rundungsbetrag = 0m;
                else if (RechnungsExtraktor.TryParseDezimal(wert, out var rundung))
                    rechnung.Rundungsbetrag = rundung;
                else
                    break;
                // This is reached only after an actual change. An unparsable rounding value keeps
                // the open rounding question.
                rechnung.RundungsNachfrage = string.Empty;
                break;
            case "ReferenzDatum":
                if (korrektur.GibtEsNicht)
                    rechnung.ReferenzDatum = default;
                else if (RechnungsExtraktor.ParseDatum(wert) is { } referenzDatum)
                    rechnung.ReferenzDatum = referenzDatum;
                break;
        }

        return true;
    }

    /// <summary>Entfernt einen erkannten Wert aus der übernommenen Rechnung.</summary>
    public static void EntferneWert(Invoice rechnung, RegionRolle rolle)
    {
        switch (rolle)
        {
            case RegionRolle.Referenz:
                rechnung.Referenz = string.Empty;
                rechnung.ReferenzDatum = default;
                break;
            case RegionRolle.Kundenstrasse:
                rechnung.Kunde.Strasse = string.Empty;
                break;
            case RegionRolle.KundenPlzOrt:
                rechnung.Kunde.Plz = string.Empty;
                rechnung.Kunde.Ort = string.Empty;
                break;
        }
    }

    /// <summary>Wendet einen von Hand gesetzten Wert auf die übernommene Rechnung an.</summary>
    public static void UebernehmeWert(Invoice rechnung, RegionRolle rolle, string wert)
    {
        switch (rolle)
        {
            case RegionRolle.Belegnummer:
                rechnung.Nummer = wert;
                break;
            case RegionRolle.Referenz:
                rechnung.Referenz = wert;
                break;
            case RegionRolle.Belegdatum:
                if (RechnungsExtraktor.ParseDatum(wert) is { } datum)
                    rechnung.Datum = datum;
                break;
            case RegionRolle.Kundenname:
                rechnung.Kunde.Name = wert;
                break;
            case RegionRolle.Kundenstrasse:
                rechnung.Kunde.Strasse = wert;
                break;
            case RegionRolle.KundenPlzOrt:
                if (RechnungsExtraktor.ParsePlzOrt(wert) is { } plzOrt)
                {
                    var (plz, ort, land) = plzOrt;
                    rechnung.Kunde.Plz = plz;
                    rechnung.Kunde.Ort = ort;
                    if (land is not null)
                        rechnung.Kunde.Land = land;
                }
                break;
        }
    }

    /// <summary>Prüft einen getippten Wert schon bei der Eingabe - liefert den Hinweis für die Anzeige, null wenn der Wert passt.</summary>
    public static string? PruefeWert(RegionRolle rolle, string wert)
    {
        // Blank input is rejected for every role before the role-specific checks.
        if (string.IsNullOrWhiteSpace(wert))
            return "Bitte einen Wert zeigen.";

        switch (rolle)
        {
            case RegionRolle.Belegdatum when RechnungsExtraktor.ParseDatum(wert) is null:
                return $"„{wert}“ ist kein Datum.";

            case RegionRolle.KundenPlzOrt when RechnungsExtraktor.ParsePlzOrt(wert) is null:
                return $"„{wert}“ ist keine Postleitzahl mit Ort.";

            case RegionRolle.Steuersatz when RechnungsExtraktor.ParseSteuersatz(wert) is null:
                return $"„{wert}“ ist kein Steuersatz (z. B. 19 %).";

            // At least one digit is required on top of the parser, so text without digits never
            // counts as an amount.
            case RegionRolle.NettoSumme or RegionRolle.SteuerSumme or RegionRolle.BruttoSumme
                when !Regex.IsMatch(wert, @"\d") || !RechnungsExtraktor.TryParseDezimal(wert, out _):
                return $"„{wert}“ ist kein Betrag.";
        }

        return null;
    }

    // --- Das Positions-Protokoll und die alten Positionsdateien ------------------

    /// <summary>Dateiname des Positions-Protokolls.</summary>
    public static string ProtokollDateiFuer(string pdf) => Path.ChangeExtension(pdf, ".positionen2.json");

    private static string AltePositionenDatei(string pdf) => Path.ChangeExtension(pdf, ".positionen.json");

    private static string AlteWerteDatei(string pdf) => Path.ChangeExtension(pdf, ".positionswerte.json");

    // ------------------------------------------------------------------ Protokoll

    /// <summary>Das Positions-Protokoll zu diesem Beleg - leer, wenn keine Datei existiert oder sie nicht lesbar ist.</summary>
    public static IReadOnlyList<PositionsAenderung> LadePositionsAenderungen(string pdf)
    {
        string datei = ProtokollDateiFuer(pdf);
        if (!File.Exists(datei)) return Array.Empty<PositionsAenderung>();

        try
        {
            return JsonSerializer.Deserialize<List<PositionsAenderung>>(File.ReadAllText(datei)) ?? [];
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            Protokoll.Warnung($"Positions-Änderungen zu '{Path.GetFileName(pdf)}' nicht lesbar ({ex.Message}) - werden ignoriert.");
            return Array.Empty<PositionsAenderung>();
        }
    }

    /// <summary>Das Positions-Protokoll ersetzen.</summary>
    public static void SetzePositionsAenderungen(string pdf, IEnumerable<PositionsAenderung> liste)
        => SpeicherePositionsAenderungen(pdf, liste.ToList());

    private static void SpeicherePositionsAenderungen(string pdf, List<PositionsAenderung> liste)
    {
        if (liste.Count == 0)
        {
            string datei = ProtokollDateiFuer(pdf);
            if (File.Exists(datei)) File.Delete(datei);
            return;
        }

        DateiSicher.SchreibeText(ProtokollDateiFuer(pdf), JsonSerializer.Serialize(liste, Json));
    }

    /// <summary>
    /// Eine Positions-Änderung nachtragen; Einträge, die <paramref name="ersetzt"/> trifft, fallen weg.
    /// Ohne Nummer bekommt die Änderung eine neue.
    /// </summary>
    public static PositionsAenderung FuegePositionsAenderungHinzu(string pdf, PositionsAenderung aenderung,
        Func<PositionsAenderung, bool>? ersetzt = null)
    {
        // Without a replacement predicate, every existing entry is kept.
        var liste = LadePositionsAenderungen(pdf).Where(a => ersetzt?.Invoke(a) != true).ToList();
        if (string.IsNullOrEmpty(aenderung.Nr))
            aenderung = aenderung with { Nr = PositionsAenderungen.NeueNr(liste) };

        liste.Add(aenderung);
        SpeicherePositionsAenderungen(pdf, liste);
        return aenderung;
    }

    /// <summary>
    /// Die Änderungen entfernen, die <paramref name="kriterium"/> trifft; liefert die Anzahl entfernter Änderungen.
    /// </summary>
    public static int EntfernePositionsAenderungen(string pdf, Func<PositionsAenderung, bool> kriterium)
    {
        var liste = LadePositionsAenderungen(pdf).ToList();
        var entfernt = liste.RemoveAll(a => kriterium(a));
        if (entfernt > 0)
            SpeicherePositionsAenderungen(pdf, liste);

        return entfernt;
    }

    /// <summary>Löscht das Positions-Protokoll, die alten Positionsdateien und deren Sicherungen.</summary>
    public static void LoeschePositionsDateien(string pdf)
    {
        foreach (string datei in new[]
                 {
                     ProtokollDateiFuer(pdf), AltePositionenDatei(pdf), AlteWerteDatei(pdf),
                     AltePositionenDatei(pdf) + ".alt", AlteWerteDatei(pdf) + ".alt"
                 })
            if (File.Exists(datei)) File.Delete(datei);
    }

    /// <summary>Liest eine alte Positionsdatei; Gelesen ist false, wenn sie existiert, aber nicht lesbar ist.</summary>
    private static (List<T> Liste, bool Gelesen) LadeAlt<T>(string datei)
    {
        if (!File.Exists(datei)) return ([], true);

        try
        {
            return (JsonSerializer.Deserialize<List<T>>(File.ReadAllText(datei)) ?? [], true);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            Protokoll.Warnung($"Alte Positions-Korrekturen '{Path.GetFileName(datei)}' nicht lesbar ({ex.Message}) - bleiben unverändert liegen.");
            return ([], false);
        }
    }

    /// <summary>
    /// Übernimmt die alten Positions-Korrekturen ins Protokoll und sichert die alten Dateien als .alt.
    /// Liefert false, wenn es nichts zu übernehmen gab oder eine alte Datei nicht lesbar war.
    /// </summary>
    public static bool MigriereAltePositionen(string pdf, VerarbeitungsErgebnis unkorrigiert)
    {
        string altePositionen = AltePositionenDatei(pdf);
        string alteWerte = AlteWerteDatei(pdf);
        if (!File.Exists(altePositionen) && !File.Exists(alteWerte))
            return false;

        var (korrekturen, korrekturenGelesen) = LadeAlt<PositionsKorrektur>(altePositionen);
        var (werte, werteGelesen) = LadeAlt<PositionsWerte>(alteWerte);
        // If either legacy file is unreadable, nothing is migrated or moved. Both files stay in
        // place for a later attempt.
        if (!korrekturenGelesen || !werteGelesen)
            return false;

        var liste = LadePositionsAenderungen(pdf).ToList();
        foreach (var aenderung in PositionsAenderungen.AusAltenKorrekturen(unkorrigiert, korrekturen, werte))
            liste.Add(aenderung with { Nr = PositionsAenderungen.NeueNr(liste) });
        // The log is saved before the legacy files are renamed. If saving throws, the legacy files
        // remain and migration runs again.
        SpeicherePositionsAenderungen(pdf, liste);

        foreach (string datei in new[] { altePositionen, alteWerte }.Where(File.Exists))
            File.Move(datei, datei + ".alt", true);

        Protokoll.Info("Positions-Korrekturen zu '" + Path.GetFileName(pdf) + "' ins neue Protokoll übernommen (alte Dateien als .alt gesichert).");
        return true;
    }

    /// <summary>Wendet alte Positions-Werte an; liefert die betroffenen Positionsnummern.</summary>
    public static IReadOnlyList<int> WendeAnPositionsWerte(VerarbeitungsErgebnis ergebnis,
        IEnumerable<PositionsWerte> werte)
    {
        var wertListe = werte.ToList();
        if (wertListe.Count == 0) return Array.Empty<int>();

        var lauf = new PositionsLauf(ergebnis, PositionsAenderungen.AusAltenKorrekturen(ergebnis,
            Array.Empty<PositionsKorrektur>(), wertListe));
        lauf.WendeWerte();

        // Only numbers that fall within the current list of item IDs are reported, each once and
        // in ascending order.
        return wertListe.Select(w => w.Nummer)
            .Where(n => n >= 1 && n <= lauf.Kennungen.Ids.Count)
            .Distinct()
            .OrderBy(n => n)
            .ToList();
    }

    /// <summary>Wendet alte Positions-Korrekturen an; liefert die Nummern der angewendeten Positionen.</summary>
    public static IReadOnlyList<int> WendeAnPositionen(VerarbeitungsErgebnis ergebnis,
        IEnumerable<PositionsKorrektur> korrekturen)
    {
        var korrekturListe = korrekturen.ToList();
        if (korrekturListe.Count == 0) return Array.Empty<int>();

        var lauf = new PositionsLauf(ergebnis, PositionsAenderungen.AusAltenKorrekturen(ergebnis, korrekturListe,
            Array.Empty<PositionsWerte>()));
        return lauf.WendeStruktur().Angewendet
            .Select(a => lauf.Kennungen.NummerVon(a.Id))
            .Where(n => n > 0)
            .OrderBy(n => n)
            .ToList();
    }
}
