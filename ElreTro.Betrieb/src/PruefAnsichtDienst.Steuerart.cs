/*
 * Handles tax and click-driven corrections for one waiting document in the review view. It picks
 * the main button and applies a tax category to 0 % lines. It sets a single surcharge or deduction
 * rate, accepts a document with no line table, and stores values pointed at in the PDF. Most
 * operations rebuild the view with Erzeuge and validate against the invoice that was read. They
 * then write a FeldKorrektur for the PDF through BelegKorrekturen and log through Core.Protokoll
 * scoped to the document's profile. Errors come back as German message text and plain success
 * mostly as null, while layout-wide rules go to the template store instead.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

public sealed partial class PruefAnsichtDienst
    : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle, ILayoutwerkzeugQuelle,
      ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle, IZuKlaerenQuelle,
      INachbauQuelle
{
    /// <summary>
    /// Beschriftung des Erstellen-Knopfs – „+ Mail vorbereiten" nur, wenn der
    /// Mailversand des Druckers aktiv ist.
    /// </summary>
    public static string Hauptknopf(ProfilBetrieb? betrieb)
    {
        // A missing profile, missing mail settings or an inactive mail setup all fall through to
        // the plain label, because the comparison with true is false for null.
        return betrieb?.Drucker.Mail?.Aktiv == true
            ? ErstellenText + " + Mail vorbereiten"
            : ErstellenText;
    }

    /// <summary>Gründe, bei denen statt des Erstellens neu gelesen wird.</summary>
    private static bool LiestNurNeu(HaltGrund halt)
    {
        var art = halt.Art;
        // An own-page halt only forces a re-read when its settings flag is set; without the flag
        // it leads to the create action.
        return art == HaltArt.Luecken || art == HaltArt.Vorlagenprobleme
            || (art == HaltArt.EigeneSeite && halt.Einstellungen);
    }

    /// <summary>
    /// Knopf zum aktuellen Halt: „Neu lesen" oder die Erstellen-Beschriftung.
    /// </summary>
    public static string Hauptknopf(ProfilBetrieb? betrieb, HaltGrund halt)
    {
        // HauptAngebot uses this same test, so the label shown and the action offered always point
        // the same way.
        return LiestNurNeu(halt) ? NeuLesenText : Hauptknopf(betrieb);
    }

    /// <summary>Hauptangebot eines Halts: Neulesen oder Erstellen.</summary>
    private static AktionsAngebot HauptAngebot(ProfilBetrieb? betrieb, HaltGrund halt)
        => new(LiestNurNeu(halt) ? BelegAktion.NeuLesen : BelegAktion.ErneutVerarbeiten,
               Hauptknopf(betrieb, halt), string.Empty);

    /// <summary>
    /// Wählt die Steuerart für die Positionen mit 0 % ohne Steuerart; stehen alle
    /// Steuersätze des Belegs auf 0 %, gilt die Steuerart für den ganzen Beleg.
    /// </summary>
    public string? WaehleSteuerart(WartenderBeleg beleg, Core.Steuerkategorie kategorie)
    {
        // Rejects values outside the enum, such as a cast integer that has no named member, before
        // anything is written.
        if (!Enum.IsDefined(kategorie)) return "Unbekannte Steuerart.";
        // A standard category at 0 % is contradictory, so it is refused before the document is
        // rebuilt.
        if (kategorie == Core.Steuerkategorie.Standard)
            return "„Normal“ mit 0 % ist nicht möglich – bitte eine Steuerart wählen oder den Steuersatz eintragen.";
        var ansicht = Erzeuge(beleg);
        // Without a read invoice there are no positions to classify, so the user is sent back to
        // fixing the layout first.
        if (ansicht.Ergebnis?.Rechnung is not { } r)
            return "Der Beleg ist nicht gelesen – erst das Layout festlegen.";
        // If no position is both at 0 % and without a category, there is nothing to apply and
        // nothing is written.
        if (Core.SteuerkategorieRegeln.OffeneNullProzent(r).Count == 0)
            return "Keine Position mit 0 % ohne Steuerart – nichts zu wählen.";

        // Stehen alle Steuerangaben der Rechnung auf 0 %, gilt die Steuerart für den
        // ganzen Beleg; sonst wird sie Position für Position gesetzt.
        var alleNull = r.Positionen.Where(p => p.Steuerkategorie == null).All(p => p.Steuersatz == 0)
            && r.Zuschlaege.All(z => z.Steuersatz == 0) && r.Abzuege.All(a => a.Steuersatz == 0);
        if (alleNull)
            return SetzeSteuerFuerBeleg(beleg, kategorie, 0, null);
        // Some categories are valid only for a whole document; on a document that also carries tax
        // they are refused.
        if (!Core.SteuerkategorieText.JePositionErlaubt(kategorie))
            return $"„{Core.SteuerkategorieText.Anzeige(kategorie)}“ gilt nur für den ganzen Beleg – der Beleg hat aber auch Umsatzsteuer.";
        // In the per-position path a 0 % surcharge or deduction would stay unclassified, so its
        // rate must be fixed first.
        if (r.Zuschlaege.Any(z => z.Steuersatz == 0) || r.Abzuege.Any(a => a.Steuersatz == 0))
            return "Ein Zu- bzw. Abschlag hat 0 % – bitte zuerst seinen Steuersatz am Wert im Summenbereich eintragen.";

        // Positionen mit einer Positionsaktion bekommen keine Steuerart.
        var entfernt = ansicht.PositionsAktionen.Select(a => a.Nummer).ToHashSet();
        // Works on the view's positions, not the raw invoice, because SetzePositionsFelder
        // addresses them by their Id.
        var offen = ansicht.Positionen
            .Where(p => !p.Steuerkategorie.HasValue && p.Steuersatz == 0 && !entfernt.Contains(p.Nummer))
            .ToList();
        // Each open position gets the category as a field correction, and the first error text
        // stops the loop and is returned.
        foreach (var p in offen)
        {
            var fehler = SetzePositionsFelder(beleg, p.Id,
                new Dictionary<string, string> { ["Steuerkategorie"] = kategorie.ToString() });
            if (fehler != null) return fehler;
        }
        // One log line is written after the loop, giving the count of positions that were changed.
        using (Core.Protokoll.FuerProfil(beleg.ProfilName))
            Core.Protokoll.Info(
                $"Prüffenster: Steuerart „{Core.SteuerkategorieText.Anzeige(kategorie)}“ für {offen.Count} Position(en) mit 0 % "
                + $"(nur {Path.GetFileName(beleg.PdfPfad)}).");
        return null;
    }

    /// <summary>
    /// Satzkorrektur eines einzelnen Zu-/Abschlags: wird nach dem Neulesen
    /// geprüft und sonst zurückgenommen. Null-Satz löscht die Korrektur.
    /// </summary>
    public string? SetzeZuAbschlagSatz(WartenderBeleg beleg, bool abzug, int nummer, decimal? satz)
    {
        var art = abzug ? "Abzug" : "Zuschlag";
        // Field name that does not depend on the read invoice; it is removed or replaced so it
        // cannot compete with the invoice-specific name.
        var alt = BelegKorrekturen.ZuAbschlagSatzFeld(abzug, nummer);
        // The invoice-specific field name exists only when the document was read and the summary
        // area has that entry.
        var feld = Erzeuge(beleg).Ergebnis?.Rechnung is { } belegRechnung
            ? BelegKorrekturen.ZuAbschlagSatzFeld(belegRechnung, abzug, nummer) : null;
        if (feld == null)
            return $"Diesen {art} gibt es im Summenbereich nicht – bei einem Zu-/Abschlag aus der Tabelle den Steuersatz über ✎ ändern.";
        // A null rate clears the correction under both field names, and no check is needed.
        if (satz == null)
        {
            BelegKorrekturen.Entferne(beleg.PdfPfad, feld);
            BelegKorrekturen.Entferne(beleg.PdfPfad, alt);
            return null;
        }
        // Accepts 0 to 30 inclusive, so 30 passes and 30.5 is refused.
        if (satz is < 0 or > 30)
            return "Bitte einen Steuersatz zwischen 0 und 30 % angeben.";
        // Previous corrections are captured before anything is written so they can be handed on or
        // put back.
        var satzAlt = BelegKorrekturen.Lade(beleg.PdfPfad);
        var bisherigerKopf = satzAlt.FirstOrDefault(k => k.Feld == feld);
        var bisherigerAlt = satzAlt.FirstOrDefault(k => k.Feld == alt);
        if (bisherigerAlt != null) BelegKorrekturen.Entferne(beleg.PdfPfad, alt);
        // The rate is written in invariant culture, so 7.5 is stored as "7.5". Page and position
        // are zero because this value is not tied to a spot in the PDF.
        BelegKorrekturen.Setze(beleg.PdfPfad,
            new FeldKorrektur(feld, satz.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Seite: 0, X: 0, Y: 0));
        // After the write, the check reads the document again. The nummer is 1-based, so nummer 2
        // looks at list index 1, and it also requires the field name to be unchanged. A 0 % rate
        // under the standard category is refused; otherwise the document-wide tax check decides.
        var fehler = PruefeOderNimmZurueck(beleg, feld, bisherigerKopf,
            () =>
            {
                var e = Erzeuge(beleg).Ergebnis;
                var z = e?.Rechnung;
                var liste = z == null ? null : abzug
                    ? z.Abzuege.Select(a => a.Steuersatz).ToList()
                    : z.Zuschlaege.Select(v => v.Steuersatz).ToList();
                return liste != null && nummer >= 1 && nummer <= liste.Count && liste[nummer - 1] == satz
                       && BelegKorrekturen.ZuAbschlagSatzFeld(z!, abzug, nummer) == feld
                    ? (satz == 0 && z!.KategorieFuerBelegebene(0) == Core.Steuerkategorie.Standard
                        ? "Normal besteuert mit 0 % ist nicht möglich – ohne Umsatzsteuer bitte die Steuerart wählen."
                        : PruefeSteuerFuerBeleg(e!))
                    : $"Diesen {art} gibt es im Summenbereich nicht – bei einem Zu-/Abschlag aus der Tabelle den Steuersatz über ✎ ändern.";
            });
        // On a failed check the old-style correction removed earlier is written back, so a
        // rejected attempt does not lose it.
        if (fehler != null)
        {
            if (bisherigerAlt != null) BelegKorrekturen.Setze(beleg.PdfPfad, bisherigerAlt);
            return fehler;
        }
        using (Core.Protokoll.FuerProfil(beleg.ProfilName))
            Core.Protokoll.Info($"Prüffenster: {art} {nummer} mit {satz:0.##} % Umsatzsteuer (nur {Path.GetFileName(beleg.PdfPfad)}).");
        return null;
    }

    /// <summary>
    /// Gespeicherter Einzelsatz eines Zu-/Abschlags aus der Korrekturdatei –
    /// Kopf-Feld und Altfeld, null = nicht gesetzt.
    /// </summary>
    public decimal? ZuAbschlagSatz(WartenderBeleg beleg, bool abzug, int nummer)
    {
        var belegRechnung = Erzeuge(beleg).Ergebnis?.Rechnung;
        // Lookup order: the invoice-specific name first, then the old-style name. When the
        // document is not read, the first entry is null.
        string?[] namen =
        {
            belegRechnung is { } r ? BelegKorrekturen.ZuAbschlagSatzFeld(r, abzug, nummer) : null,
            BelegKorrekturen.ZuAbschlagSatzFeld(abzug, nummer),
        };
        var korrekturen = BelegKorrekturen.Lade(beleg.PdfPfad);
        // The first name that has a stored correction wins, so a value under the invoice-specific
        // name hides one under the old-style name.
        var k = namen.Select(f => korrekturen.FirstOrDefault(x => x.Feld == f)).FirstOrDefault(x => x != null);
        // A stored value that does not parse as an invariant-culture number is reported as unset,
        // just like a missing one.
        return k != null && decimal.TryParse(k.Wert, NumberStyles.Number, CultureInfo.InvariantCulture, out var s) ? s : null;
    }

    /// <summary>
    /// Belegweite Steuerart aus der Korrekturdatei.
    /// </summary>
    public static (Core.Steuerkategorie Kategorie, decimal Satz, string Grund)? SteuerFuerBeleg(WartenderBeleg beleg)
        => BelegKorrekturen.LeseBelegSteuer(BelegKorrekturen.Lade(beleg.PdfPfad));

    /// <summary>
    /// Prüft die Steuerregeln und ob der errechnete Gesamtbetrag zum gedruckten passt.
    /// </summary>
    internal static string? PruefeSteuerFuerBeleg(Extraction.VerarbeitungsErgebnis ergebnis)
    {
        // A null result means the document was never read, and that is reported in place of a tax
        // check.
        if (ergebnis == null)
            return "Der Beleg ist nicht gelesen – erst das Layout festlegen.";
        var r = ergebnis.Rechnung;
        // Only the first problem reported by the rule check is returned, even when there are
        // several.
        var probleme = Core.SteuerkategorieRegeln.Pruefe(r).ToArray();
        if (probleme.Length > 0) return probleme[0];
        // Without a readable printed total the computed total cannot be confirmed, so the check
        // stops here.
        if (!ergebnis.ExtrahierteWerte.TryGetValue(RegionRolle.BruttoSumme, out var brutto)
            || !RechnungsExtraktor.TryParseDezimal(brutto.Wert, out var gedruckt))
            return "Der Gesamtbetrag des Belegs ist nicht gelesen – bitte zuerst den Gesamtbetrag zeigen, dann die Steuer wählen.";
        // Signs are ignored and 0.01 is allowed either way. A printed 119.00 matches a computed
        // 119.005, but not 118.98 unless the rounded total matches. The message shows BruttoGesamt
        // even when only the rounded total was compared.
        if (Math.Abs(Math.Abs(gedruckt) - Math.Abs(r.BruttoGesamt)) > 0.01m &&
            Math.Abs(Math.Abs(gedruckt) - Math.Abs(r.BruttoMitRundung)) > 0.01m)
            return "Damit ergäbe sich ein Gesamtbetrag von " + r.BruttoGesamt.ToString("N2", De) + " € statt gedruckt " +
                gedruckt.ToString("N2", De) + " € – nicht übernommen. Bitte Steuersatz bzw. Steuerart prüfen.";
        return null;
    }

    /// <summary>
    /// Übernimmt den Beleg ohne Positionstabelle, wenn der Rechnungsbetrag aus dem
    /// Summenbereich als Ersatzposition steht.
    /// </summary>
    public string? UebernimmOhnePositionen(WartenderBeleg beleg)
    {
        var ansicht = Erzeuge(beleg);
        // Refuses when there is no replacement position taken from the summary area, or when such
        // a position has a position action on it.
        if (!ansicht.Positionen.Any(p => p.Herkunft == PositionsHerkunft.Ersatz)
            || ansicht.PositionsAktionen.Any(a =>
                ansicht.Positionen.Any(p => p.Herkunft == PositionsHerkunft.Ersatz && p.Nummer == a.Nummer)))
            return "Hier steht kein Rechnungsbetrag aus dem Summenbereich als Position.";
        // The flag is stored as a per-document correction with no position, not as a layout rule.
        BelegKorrekturen.Setze(beleg.PdfPfad,
            new FeldKorrektur("OhnePositionstabelle", "ja", Seite: 0, X: 0, Y: 0));
        using (Core.Protokoll.FuerProfil(beleg.ProfilName))
            Core.Protokoll.Info("Prüffenster: ohne Positionstabelle übernommen (nur " + Path.GetFileName(beleg.PdfPfad) + ").");
        return null;
    }

    /// <summary>
    /// Vergleicht das Layout mit einer Tabellenregel („ohne Positionstabelle", „Zeilen ohne Betrag
    /// übernehmen") gegen frühere Belege.
    /// </summary>
    private AblageAbgleich GleicheTabellenRegelAb(WartenderBeleg beleg, PositionsRegelAktion aktion)
    {
        // LadeVorlage returns either a template or the error text to show when there is none.
        var (vorlage, fehler) = LadeVorlage(beleg);
        if (vorlage == null)
            return AblageAbgleich.Unmoeglich(fehler);
        // Templates written by a newer program version are read-only here, so no comparison with a
        // changed copy is attempted.
        if (vorlage.NurLesbar)
            return AblageAbgleich.Unmoeglich("Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.");
        // A second load, left without the rule, is passed to VergleicheMitFrueheren as the earlier
        // state next to the changed one.
        var (bisher, _) = LadeVorlage(beleg);
        // The rule is added only when absent, so a template never gets the same action twice.
        if (!vorlage.PositionsRegeln.Any(r => r.Aktion == aktion))
            vorlage.PositionsRegeln.Add(new PositionsRegel { Aktion = aktion });
        // The result tells how earlier documents would read with the rule compared to without it.
        return VergleicheMitFrueheren(beleg, bisher, vorlage);
    }

    /// <summary>
    /// Merkt eine Tabellenregel („ohne Positionstabelle", „Zeilen ohne Betrag übernehmen") im Layout.
    /// </summary>
    private string? MerkeTabellenRegel(WartenderBeleg beleg, string layout, PositionsRegelAktion aktion)
    {
        // Both a missing profile and a missing template database file give the same message.
        var betrieb = FindeBetrieb(beleg);
        if (betrieb == null || !File.Exists(betrieb.TemplateDbDatei))
            return "Keine Layouts gefunden.";
        // The template store is opened for this call only and closed when the method returns.
        using var vorlagen = betrieb.OeffneVorlagen();
        var vorlage = vorlagen.Lade(layout);
        if (vorlage == null)
            return "Layout „" + layout + "“ gibt es nicht.";
        if (vorlage.NurLesbar)
            return "Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.";
        // A rule that already exists counts as success without saving, so repeated calls change
        // nothing.
        if (vorlage.PositionsRegeln.Any(r => r.Aktion == aktion))
            return null;
        vorlage.PositionsRegeln.Add(new PositionsRegel { Aktion = aktion });
        var regelText = ZeilenRegelText(aktion);
        // A store that refuses the save (a newer version holds the layout) is not reported as
        // success.
        if (!vorlagen.Speichere(vorlage, "Im Prüffenster: " + regelText, false))
            return "Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.";
        // Logged only after the save succeeded, naming the layout and the rule text.
        using (Core.Protokoll.FuerProfil(beleg.ProfilName))
            Core.Protokoll.Info($"Vorlage '{layout}' geändert: {regelText} (Prüffenster, beim Erstellen gemerkt).");
        return null;
    }

    /// <summary>Text an der angeklickten Stelle im PDF.</summary>
    public KlickAuswahl TextAn(WartenderBeleg beleg, string feld, int seite, double x, double y)
    {
        // The PDF is opened and all its words are extracted on every click, and the hit test runs
        // on those words.
        using var extraktor = PdfTextExtraktor.AusDatei(beleg.PdfPfad);
        return KlickKorrektur.TextAn(extraktor.ExtrahiereAlleWoerter(), feld, seite, x, y);
    }

    /// <summary>Text im aufgezogenen Rechteck im PDF.</summary>
    public KlickAuswahl TextIn(WartenderBeleg beleg, string feld, int seite, double x1, double y1, double x2, double y2)
    {
        // Same as the click lookup, but selects the words inside the dragged rectangle.
        using var extraktor = PdfTextExtraktor.AusDatei(beleg.PdfPfad);
        return KlickKorrektur.TextIn(extraktor.ExtrahiereAlleWoerter(), feld, seite, x1, y1, x2, y2);
    }

    /// <summary>
    /// Hinweis, wenn als Gesamtbetrag der Restbetrag nach Vorauszahlungen gezeigt wird.
    /// </summary>
    private string? ZahlbetragStattGesamt(WartenderBeleg beleg, string feld, string? wert)
    {
        // The hint applies only to the gross total field, and only when the shown value parses as
        // a number.
        if (feld != "BruttoSumme" || !RechnungsExtraktor.TryParseDezimal(wert ?? string.Empty, out var gezeigt))
            return null;
        var rest = Erzeuge(beleg).Felder.FirstOrDefault(f => f.Schluessel == "Restbetrag");
        // The euro sign is stripped before parsing. The hint appears only when the shown value is
        // within 0.01 of the remaining amount, for example 500.00 shown against a remainder of
        // "500,00 €".
        if (rest == null
            || !RechnungsExtraktor.TryParseDezimal(rest.Wert.Replace("€", string.Empty).Trim(), out var restbetrag)
            || Math.Abs(restbetrag - gezeigt) > 0.01m)
            return null;
        return rest.Wert + " ist der Betrag, der nach Abzug der Vorauszahlungen noch zu zahlen ist – er steht schon richtig unter „Zu zahlen“. Der Gesamtbetrag ist die Summe aller Leistungen vor diesem Abzug; so verlangt es die E-Rechnung.";
    }

    /// <summary>
    /// Hinweis, wenn ein neuer Steuersatz gezeigt wird, der Beleg aber mehrere Sätze hat.
    /// </summary>
    private string? SteuersatzGehtNicht(WartenderBeleg beleg, string? wert)
    {
        // Text that does not parse as a tax rate gives no hint.
        if (RechnungsExtraktor.ParseSteuersatz(wert ?? string.Empty) is not { } satz)
            return null;
        var ansicht = Erzeuge(beleg);
        var feld = ansicht.Felder.FirstOrDefault(f => f.Schluessel == "Steuersatz");
        var bisher = feld == null ? null : RechnungsExtraktor.ParseSteuersatz(feld.Wert);
        // No hint when the rate is unchanged or the document has at most one rate; otherwise a
        // single header rate cannot stand for all of them.
        if (bisher == satz || ansicht.Steuersaetze.Count <= 1)
            return null;
        return "Der Beleg hat mehrere Steuersätze (" +
            string.Join(", ", ansicht.Steuersaetze.Select(s => s.ToString("0.##", CultureInfo.GetCultureInfo("de-DE")) + " %")) +
            ") – bitte den Satz je Position bzw. Zu-/Abschlag ändern (Position wählen → USt).";
    }

    /// <summary>
    /// Speichert einen im PDF gezeigten Wert als Korrektur dieses Belegs.
    /// </summary>
    public string? Zeige(WartenderBeleg beleg, KlickAuswahl auswahl, string wert)
    {
        // Checks run in order (value format, remaining amount in place of the total, multi-rate
        // conflict), and the first message found stops the save.
        var fehler = KlickKorrektur.PruefeWert(auswahl, wert)
            ?? ZahlbetragStattGesamt(beleg, auswahl.Feld, wert)
            ?? (auswahl.Feld == "Steuersatz" ? SteuersatzGehtNicht(beleg, wert) : null);
        if (fehler != null) return fehler;
        BelegKorrekturen.Setze(beleg.PdfPfad,
            new FeldKorrektur(KlickKorrektur.KorrekturSchluessel(auswahl.Feld), Regex.Replace(wert, @"\s+", " ").Trim(),
                auswahl.Stelle.Seite, auswahl.Stelle.X + 1, auswahl.Stelle.Y + 2));
        // Header fields return right after saving, with no log entry and no count.
        if (KlickKorrektur.IstKopfFeld(auswahl.Feld)) return null;
        using (Core.Protokoll.FuerProfil(beleg.ProfilName))
            Core.Protokoll.Info($"Prüffenster: {auswahl.Feld} = '{wert}' im PDF gezeigt (nur {Path.GetFileName(beleg.PdfPfad)}).");
        var gezaehlt = ZaehleKorrekturFuer(beleg, auswahl);
        // When a count is available, success is reported as text with the GESPEICHERT prefix, so a
        // non-null result is not always an error here.
        return gezaehlt != null ? "GESPEICHERT|" + gezaehlt : null;
    }

    /// <summary>
    /// Lernt die gezeigte Stelle fürs Layout, wenn sich eine sichere Regel ableiten lässt;
    /// sonst gilt sie nur für diesen Beleg.
    /// </summary>
    internal StimmtErgebnis LerneStelle(WartenderBeleg beleg, KlickAuswahl auswahl, string wert, bool trotzAbweichung = false)
    {
        // The suggestion says whether a layout rule is possible, how many earlier documents would
        // read differently, and what cross-check it had.
        var (vorschlag, mehrdeutig) = VorschlagFuerStelle(beleg, auswahl, wert);
        // A value found in more than one place cannot be tied to one spot, so it stays a
        // correction for this document only.
        if (mehrdeutig)
            return new StimmtErgebnis(null, false, "Nur dieser Beleg – der Wert steht mehrfach auf der Seite, die Stelle ist nicht eindeutig.");
        if (!vorschlag.Moeglich)
            return new StimmtErgebnis(null, false, "Nur dieser Beleg – fürs Layout ließ sich keine sichere Regel ableiten.");
        // With, for example, 3 earlier documents reading differently, the rule is refused unless
        // the caller passes trotzAbweichung.
        if (vorschlag.NeuAnders > 0 && !trotzAbweichung)
            return new StimmtErgebnis(null, false, $"Nur dieser Beleg – fürs Layout gemerkt würden {vorschlag.NeuAnders} frühere Belege anders gelesen.");
        // A rule needs either a cross-check against at least one earlier document or a region.
        // With neither, it cannot be verified.
        if ((vorschlag.Gegentest == null || vorschlag.Gegentest.Geprueft <= 0) && vorschlag.Region == null)
            return new StimmtErgebnis(null, false, "Nur dieser Beleg – ohne frühere Belege lässt sich die Beschriftung nicht prüfen.");
        // Only here is the rule written to the layout, and a failure still leaves the correction
        // for this document.
        var fehler = UebernimmRegel(beleg, vorschlag);
        return fehler == null
            ? new StimmtErgebnis(null, true, vorschlag.Beschreibung)
            : new StimmtErgebnis(null, false, "Nur dieser Beleg – " + fehler);
    }
}
