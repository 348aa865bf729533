using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>Der Prüffenster-Dienst über einer festen Arbeitsumgebung.</summary>
public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle,
    ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle,
    IZuKlaerenQuelle, INachbauQuelle
{
    /// <summary>Ändert die Vorlage eines wartenden Belegs und speichert sie als neue Version,
    /// nachdem die Änderung an den früheren Belegen des Layouts gegengetestet wurde.</summary>
    private VorlagenAenderung AendereVorlage(WartenderBeleg beleg, Func<RechnungTemplate,
        IReadOnlyList<List<TextWort>>, string?> aenderung, string beschreibung,
        bool gegentestStreng = false, string? vergleichHinweis = null)
    {
        (RechnungTemplate? vorlage, string? meldung) = LadeVorlage(beleg);
        if (vorlage == null)
            return VorlagenAenderung.Fehlschlag(meldung);
        if (vorlage.NurLesbar)
            return VorlagenAenderung.Fehlschlag(
                "Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere " +
                "Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur " +
                "lesen.");

        ProfilBetrieb betrieb = FindeBetrieb(beleg);
        IReadOnlyList<List<TextWort>> zeilen = LeseZeilen(beleg.PdfPfad);
        // Ändern und Speichern in EINER Verbindung: einen zwischenzeitlich von einem anderen
        // PC gespeicherten Stand überschreiben wir nicht blind.
        using SqliteTemplateStore store = betrieb.OeffneVorlagen();
        // Frisch aus der Ablage laden – nur so ist erkennbar, ob ein anderer PC sie
        // zwischenzeitlich geändert hat.
        RechnungTemplate gelesen = store.Lade(vorlage.Name);
        // The change is applied to the in-memory template, while the freshly loaded copy stays
        // untouched as the baseline for the comparison and for the version check below.
        meldung = aenderung(vorlage, zeilen);
        if (meldung != null)
            return VorlagenAenderung.Fehlschlag(meldung);
        string zusatz = string.Empty;
        AblageAbgleich abgleich = VergleicheMitFrueheren(beleg, gelesen, vorlage);
        if (abgleich.Geprueft > 0)
        {
            int anders = abgleich.Anders.Count;
            // In strict mode any changed reading of a confirmed earlier invoice blocks saving.
            // Otherwise the count only appears in the message.
            if (gegentestStreng && anders > 0)
                return VorlagenAenderung.Fehlschlag(
                    $"Nicht gemerkt: {anders} von {abgleich.Geprueft} früheren Belegen dieses Layouts " +
                    "würden damit anders gelesen als bestätigt. Die Korrektur gilt nur für diesen Beleg.");
            // A hint supplied by the caller replaces the comparison text entirely.
            zusatz = vergleichHinweis != null
                ? " " + vergleichHinweis
                : anders == 0
                    ? $" Vergleich: {abgleich.Geprueft} frühere Belege werden weiter gleich gelesen."
                    : $" Achtung: {anders} von {abgleich.Geprueft} früheren Belegen werden jetzt anders " +
                      "gelesen – bei Bedarf zurücknehmen.";
        }
        // Ein anderer PC hat die Vorlage inzwischen geändert.
        if (gelesen.GeleseneVersion != vorlage.GeleseneVersion)
            return VorlagenAenderung.Fehlschlag(
                new VorlageGeaendertException(vorlage.Name, false).Message);
        // Ohne vorhandene Version sichern wir zuerst den bisherigen Stand als Basis und
        // speichern unmittelbar danach die gewünschte Änderung.
        int letztebekannte = store.LadeVersionen(vorlage.Name).Select(v => v.Version).DefaultIfEmpty(0).Max();
        // With no stored version yet, the unchanged state is saved first, so the returned last
        // known version points at a state the change can be rolled back to. Taking GeleseneVersion
        // from the saved copy keeps the following save from reporting a conflict with itself.
        if (letztebekannte == 0)
        {
            store.Speichere(gelesen);
            vorlage.GeleseneVersion = gelesen.GeleseneVersion;
            letztebekannte = store.LadeVersionen(vorlage.Name).Select(v => v.Version).DefaultIfEmpty(0).Max();
        }
        try
        {
            // This save can still fail when another PC writes between the check above and here.
            // The exception is turned into a failure message instead of being passed on; a store
            // that refuses the save (a newer version holds the layout) is reported the same way.
            if (!store.Speichere(vorlage, $"Im Prüffenster: {beschreibung}", true))
                return VorlagenAenderung.Fehlschlag(
                    "Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere " +
                    "Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur " +
                    "lesen.");
        }
        catch (VorlageGeaendertException e)
        {
            return VorlagenAenderung.Fehlschlag(e.Message);
        }
        using (Protokoll.FuerProfil(beleg.ProfilName))
            Protokoll.Info($"Vorlage '{vorlage.Name}' geändert: {beschreibung} (Prüffenster).");
        string text = $"{beschreibung} – gilt für alle Belege des Layouts „{vorlage.Name}“.{zusatz}";
        // The version from before the change goes into the result, and VersionNachher holds the
        // version after saving.
        return new VorlagenAenderung(null, text, vorlage.Name, letztebekannte,
            Array.Empty<PositionsKorrektur>(), Array.Empty<PositionsWerte>())
        {
            VersionNachher = vorlage.GeleseneVersion
        };
    }

    /// <summary>Vergleicht eine Änderung mit den früheren Belegen desselben Layouts. Was schon mit
    /// der bisherigen Vorlage anders las, zählt nicht als Abweichung.</summary>
    private AblageAbgleich VergleicheMitFrueheren(WartenderBeleg beleg,
        RechnungTemplate bisher, RechnungTemplate geaendert)
    {
        // Only a limited set of earlier invoices is checked, chosen by the limits 20 and 730.
        IReadOnlyList<string> belege = VorlagenPruefDienst.FruehereBelege(
            _umgebung, beleg.ProfilName, bisher.Name, 20, 730);
        if (belege.Count == 0)
            return new AblageAbgleich(0, Array.Empty<GegentestAbweichung>(), null, null);
        // Files that already read differently with the previous template are collected
        // case-insensitively and removed from the result, so only deviations caused by this change
        // are counted.
        HashSet<string> vorher = VorlagenPruefDienst.Gegentest(bisher, belege).Anders
            .Select(a => a.Datei)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        GegentestErgebnis jetzt = VorlagenPruefDienst.Gegentest(geaendert, belege);
        // Geprueft counts all checked invoices, while the list holds only the new deviations. With
        // 20 checked, 3 of them already differing beforehand and 4 differing now, of which 3 are
        // the old ones, the result is 20 checked and 1 different.
        return new AblageAbgleich(jetzt.Geprueft,
            jetzt.Anders.Where(a => !vorher.Contains(a.Datei)).ToList(), null, null);
    }

    /// <summary>Was eine Tabellenregel an den früheren Belegen ausmachen würde – ohne etwas zu
    /// speichern.</summary>
    public AblageAbgleich VergleicheTabelle(WartenderBeleg beleg, TabellenEntwurf entwurf)
    {
        (BelegRegel? regel, RechnungTemplate? zweite, string? meldung) = TabellenRegel(beleg, entwurf,
            LeseZeilen(beleg.PdfPfad));
        // Without a second template there is nothing to compare against. A brand-new layout gets
        // an explanation instead of the rule's message.
        if (zweite == null)
            return new AblageAbgleich(0, Array.Empty<GegentestAbweichung>(), null,
                KannNeuesLayout(beleg)
                    ? "Neues Layout – noch keine früheren Belege zum Vergleichen."
                    : meldung);
        if (regel == null)
            return AblageAbgleich.Unmoeglich(meldung ?? "Vergleich nicht möglich.");
        // The rule is applied to a copy, so the stored template stays unchanged and nothing is
        // saved.
        RechnungTemplate kopie = BelegRegeln.Kopie(zweite);
        BelegRegeln.WendeAn(kopie, regel);
        return VergleicheMitFrueheren(beleg, zweite, kopie);
    }

    /// <summary>Liest alte Ergänzungsdateien neben der PDF ein, falls noch vorhanden.</summary>
    private void MigriereAlteDateien(WartenderBeleg beleg)
    {
        string basis = Path.ChangeExtension(beleg.PdfPfad, null);
        if (File.Exists(basis + ".positionen.json") || File.Exists(basis + ".positionswerte.json"))
            Erzeuge(beleg);
    }

    /// <summary>Nimmt die mit dem Beleg neu gelernte, noch nie <b>bestätigte</b> Vorlage wieder aus
    /// der Ablage, sofern kein anderer Beleg auf dieses Layout wartet. Eine bestätigte Vorlage
    /// bleibt.</summary>
    private void LoescheUnbestaetigteVorlage(WartenderBeleg beleg)
    {
        string? layout = beleg.Halt.NeuesLayoutName;
        ProfilBetrieb? betrieb = layout == null ? null : FindeBetrieb(beleg);
        if (betrieb == null || !File.Exists(betrieb.TemplateDbDatei))
            return;
        // The invoice itself is excluded by its path, compared case-insensitively. Any other
        // waiting invoice for the same new layout keeps the template.
        if (WartendeBelege.Finde(_umgebung, new[] { betrieb.Profil })
                .Any(w => !string.Equals(w.PdfPfad, beleg.PdfPfad, StringComparison.OrdinalIgnoreCase)
                          && w.Halt.NeuesLayoutName == layout))
            return; // ein anderer Beleg wartet noch darauf
        using SqliteTemplateStore store = betrieb.OeffneVorlagen();
        RechnungTemplate? gemerkt = store.Lade(layout);
        // Only a template that was never confirmed is removed. The sample invoice is deleted only
        // if removing the template succeeded.
        if (gemerkt is { Unbestaetigt: true } && store.Loesche(layout))
        {
            // Auch den Lernbeleg entfernen – sonst steht im nächsten Layout-Fenster
            // möglicherweise noch die alte Rechnung zur „Prüfung“ bereit.
            BeispielBelege.Loesche(betrieb.TemplateDbDatei, layout);
            Protokoll.Info($"Vorlage '{layout}' gelöscht (Lernbeleg verworfen, nie bestätigt).");
        }
    }

    /// <summary>Führt die im Prüffenster gewählte Aktion für einen wartenden Beleg aus.</summary>
    public NacharbeitErgebnis Fuehre(WartenderBeleg beleg, BelegAktion aktion)
        => Fuehre(beleg, aktion, erstellen: true);

    public NacharbeitErgebnis FuehreOhneErstellen(WartenderBeleg beleg, BelegAktion aktion)
        => Fuehre(beleg, aktion, erstellen: false);

    private NacharbeitErgebnis Fuehre(WartenderBeleg beleg, BelegAktion aktion, bool erstellen)
    {
        using var _ = Protokoll.FuerProfil(beleg.ProfilName);
        // Layout mode takes precedence over every action, including discarding and handing over.
        if (IstLayoutModus(beleg.Halt))
            return FuehreImLayoutModus(beleg, aktion);
        // Alte Ergänzungsdateien übernehmen – außer beim Verwerfen und bei der Übergabe.
        if (aktion != BelegAktion.Verwerfen && aktion != BelegAktion.AnAndereFirmaUebergeben)
            MigriereAlteDateien(beleg);
        if (aktion == BelegAktion.AnAndereFirmaUebergeben)
            return UebergebeAnAndereFirma(beleg);
        // Discarding deletes the PDF, its raw text, the corrections and the item files before the
        // journal entry is written. If it runs twice, files that are already gone are skipped.
        if (aktion == BelegAktion.Verwerfen)
        {
            if (File.Exists(beleg.PdfPfad))
                File.Delete(beleg.PdfPfad);
            string roh = Path.ChangeExtension(beleg.PdfPfad, ".txt");
            if (File.Exists(roh))
                File.Delete(roh);
            BelegKorrekturen.Loesche(beleg.PdfPfad);
            BelegKorrekturen.LoeschePositionsDateien(beleg.PdfPfad);
            LoescheUnbestaetigteVorlage(beleg);
            BelegJournal.SchreibeVerworfen(_umgebung, beleg.ProfilName, beleg.DruckerName,
                beleg.PdfPfad, beleg.Grund);
            Protokoll.Info($"Beleg verworfen (keine E-Rechnung): {Path.GetFileName(beleg.PdfPfad)}");
            // Success here means the invoice was dealt with, although no electronic invoice was
            // created.
            return new NacharbeitErgebnis(true, new VerarbeitungsBericht { Fehler = "Ohne E-Rechnung." }, null);
        }

        ProfilBetrieb? betrieb = FindeBetrieb(beleg);
        // The printer may have been removed since the invoice was held, so this returns a failure
        // and does not throw.
        if (betrieb == null)
            return new NacharbeitErgebnis(false,
                new VerarbeitungsBericht { Fehler = $"Drucker '{beleg.DruckerName}' der Firma '{beleg.ProfilName}' gibt es nicht mehr." },
                null);
        if (aktion == BelegAktion.ZuLayoutZuordnen)
            return OrdneLieferantZu(beleg, betrieb);

        bool freirechnung = aktion is BelegAktion.IstEigenerBeleg
                            or BelegAktion.IstEigenerBelegFuerLayout;
        // The corrections are written to disk first, because the exceptions below load them back
        // with BelegKorrekturen.Lade.
        if (freirechnung)
            BelegKorrekturen.Setze(beleg.PdfPfad,
                new FeldKorrektur("IstUnserBeleg", "ja", 0, 0, 0));
        if (aktion == BelegAktion.IstEigenerBelegFuerLayout)
            BelegKorrekturen.Setze(beleg.PdfPfad, new FeldKorrektur("IstUnserBelegFuerLayout", "ja", 0, 0, 0));
        if (aktion == BelegAktion.IstDochRechnung)
            BelegKorrekturen.Setze(beleg.PdfPfad,
                new FeldKorrektur("IstDochRechnung", "ja", 0, 0, 0));
        if (aktion == BelegAktion.OhneMandatsdaten)
            BelegKorrekturen.Setze(beleg.PdfPfad,
                new FeldKorrektur("OhneMandatsdaten", "ja", 0, 0, 0));
        BelegAusnahmen ausnahmen = new BelegAusnahmen
        {
            OhneMandatsdaten = aktion == BelegAktion.OhneMandatsdaten,
            OhneBelegtitelPruefung = aktion == BelegAktion.IstDochRechnung,
            OhneAbsenderMerkmale = freirechnung, // diese eine Datei, ohne Merken wie beim Freischalten
            AbsenderFuerLayoutMerken = aktion == BelegAktion.IstEigenerBelegFuerLayout,
            ImPrueffensterFreigegeben = erstellen && aktion != BelegAktion.NeuLesen,
            Korrekturen = BelegKorrekturen.Lade(beleg.PdfPfad),
            PositionsAenderungen = BelegKorrekturen.LadePositionsAenderungen(beleg.PdfPfad),
        };
        return VerarbeiteWartenden(beleg, betrieb, ausnahmen);
    }

    /// <summary>Verarbeitet einen wartenden Beleg erneut über den Drucker seiner Firma und legt
    /// bei Erfolg die Lastschriftunterlagen ab.</summary>
    private static NacharbeitErgebnis VerarbeiteWartenden(WartenderBeleg beleg, ProfilBetrieb betrieb,
        BelegAusnahmen ausnahmen)
    {
        // A mail sender is created only on Windows. Other platforms process without mail.
        IMailVersender? mail = OperatingSystem.IsWindows()
            ? new HintergrundMailVersender(betrieb.AusgabeOptionen().MailUeberOutlook)
            : null;
        VerarbeitungsDienst dienst = new(betrieb.Umgebung,
            db => new SqliteTemplateStore(db, RechnungTemplate.BekannteFormatVersion, null, null, betrieb.Umgebung), () => new PdfPigZugferdWriter(), mail);
        NacharbeitErgebnis ergebnis = Nacharbeit.Erledige(betrieb.Umgebung, beleg,
            pdf => HotfolderWatcher.VerarbeiteFuerDrucker(dienst, betrieb, pdf, ausnahmen), true);
        // The direct debit documents are copied only when the follow-up work has completed.
        if (ergebnis.Erledigt)
            LastschriftAblage.Kopiere(ergebnis.Bericht, betrieb.LastschriftOrdner);
        return ergebnis;
    }

    // ---- Übergabe an eine andere Firma (Absenderliste) ----

    /// <summary>Der erste aktive Drucker der Firma mit diesem Namen, auch in bereinigter
    /// Schreibweise.</summary>
    private (ProfilDatei Profil, DruckerEinstellungen Drucker)? UebergabeZiel(string firma)
    {
        string gesucht = OrdnerKonventionen.Bereinige(firma);
        foreach ((ProfilDatei profil, DruckerEinstellungen drucker) in
                 new ProfilVerwaltung(_umgebung).LadeAlleDrucker())
        {
            if (!drucker.Aktiv)
                continue;
            // The name matches either as given or in its cleaned form, ignoring case. The first
            // active printer found wins.
            if (string.Equals(profil.Name, firma, StringComparison.OrdinalIgnoreCase)
                || string.Equals(OrdnerKonventionen.Bereinige(profil.Name), gesucht, StringComparison.OrdinalIgnoreCase))
                return (profil, drucker);
        }

        return null;
    }

    /// <summary>Die namentlich benannte Firma eines Absenderhaltgrunds, sonst null.</summary>
    private static string? AndereFirma(HaltGrund halt)
        => halt is { Art: HaltArt.FalscheFirma, Firma: { Length: > 0 } } ? halt.Firma : null;

    private string UebergabeHinweis(HaltGrund halt)
    {
        string? firma = AndereFirma(halt);
        if (firma == null)
            return string.Empty;
        // An empty string means a handover is possible, or the hold reason names no other company.
        return UebergabeZiel(firma) == null
            ? $" (Übergabe nicht möglich: Die Firma „{firma}“ hat keinen aktiven Drucker.)"
            : string.Empty;
    }

    /// <summary>
    /// Übergibt den Beleg an die Firma, die im Absender-Haltgrund genannt ist, und verarbeitet
    /// ihn dort sofort.
    /// </summary>
    private NacharbeitErgebnis UebergebeAnAndereFirma(WartenderBeleg beleg)
    {
        string? firma = AndereFirma(beleg.Halt);
        (ProfilDatei Profil, DruckerEinstellungen Drucker)? zielDrucker = firma == null ? null : UebergabeZiel(firma);
        if (zielDrucker == null)
            return new NacharbeitErgebnis(false,
                new VerarbeitungsBericht { Fehler = "Übergabe nicht möglich: Die andere Firma hat keinen aktiven Drucker." },
                null);
        var (profil, drucker) = zielDrucker.Value;
        string ziel = _umgebung.ZuPruefenOrdnerVon(profil.Name, drucker.Name);
        Directory.CreateDirectory(ziel);
        string kopie = Path.Combine(ziel, Path.GetFileName(beleg.PdfPfad));
        // An existing file is never overwritten. A counter goes into the name, for example
        // "invoice (1).pdf", then "(2)", until the name is free.
        for (int i = 1; File.Exists(kopie); i++)
            kopie = Path.Combine(ziel, $"{Path.GetFileNameWithoutExtension(beleg.PdfPfad)} ({i}){Path.GetExtension(beleg.PdfPfad)}");
        // The file is copied before the original is deleted, so a failed copy leaves the source in
        // place.
        File.Copy(beleg.PdfPfad, kopie);
        File.Delete(beleg.PdfPfad);
        string roh = Path.ChangeExtension(beleg.PdfPfad, ".txt");
        if (File.Exists(roh))
            File.Delete(roh);
        BelegKorrekturen.Loesche(beleg.PdfPfad);
        BelegKorrekturen.LoeschePositionsDateien(beleg.PdfPfad);
        BelegJournal.SchreibeUebergeben(_umgebung, beleg.ProfilName, beleg.DruckerName, beleg.PdfPfad, profil.Name);
        Protokoll.Info($"Beleg {Path.GetFileName(beleg.PdfPfad)} an Firma '{profil.Name}' übergeben ({drucker.Name}).");

        // Sofort auch dort verarbeiten.
        WartenderBeleg weitergegeben = new(profil.Name, drucker.Name, kopie, DateTime.Now, string.Empty, null);
        bool angekommen;
        string was;
        using (Protokoll.FuerProfil(profil.Name))
        {
            ProfilBetrieb betrieb = new(profil, drucker, _umgebung);
            // Processing runs under the target company's log scope and with its service
            // exceptions, not with the exceptions of the review window.
            VerarbeitungsBericht bericht = VerarbeiteWartenden(weitergegeben, betrieb, HotfolderWatcher.ImDienst(betrieb)).Bericht;
            // Die Datei ist dort angekommen, auch wenn die Prüfung nicht bestanden wurde –
            // dann bleibt sie dort als Wartender mit seinem neuen Grund liegen.
            angekommen = File.Exists(kopie);
            was = bericht.Erfolgreich ? "die E-Rechnung wurde dort erstellt" : "dort wartet er auf die Prüfung";
            if (angekommen && !string.IsNullOrWhiteSpace(bericht.Fehler))
                weitergegeben = weitergegeben.MitGrund(bericht);
        }
        // Erfolgreich stays false even when the invoice was created at the target, because this
        // company produced no electronic invoice.
        return new NacharbeitErgebnis(true, new VerarbeitungsBericht { Erfolgreich = false, Fehler = $"An {profil.Name} übergeben – {was}." },
            angekommen ? weitergegeben : null);
    }

    /// <summary>Die bei der Lesung übergangenen Zeilen, jeweils mit der Stelle, an der sie als
    /// Position eingefügt würden. Zeilen, die schon als Position hinzugefügt wurden, fallen
    /// weg.</summary>
    private static List<UebergangeneZeile> UebergangeneZeilen(VerarbeitungsErgebnis ergebnis,
        PositionsKennungen kennungen, PositionsAnwendung anwendung, IReadOnlyList<PositionsAenderung> protokoll)
    {
        var liste = new List<UebergangeneZeile>();
        foreach (UebergangenePosition u in ergebnis.UebergangenePositionen)
        {
            // A skipped line that was already added at about the same height on the same page is
            // not offered again. The tolerance is 1 unit.
            bool bekannt = protokoll.Any(a => a.Operation == PositionsOperation.LegeAn
                                              && a.Seite == u.Rahmen.Seite
                                              && Math.Abs(a.Y - u.Rahmen.Y) <= 1);
            if (bekannt)
                continue;
            string kennung = string.Empty;
            int einfuegeIndex = 0;
            // This walks back from the line's position, capped at the last index, to the nearest
            // item that was not removed. If none exists, the line goes at index 0 with an empty
            // identifier.
            for (int i = Math.Min(u.NachIndex, kennungen.Ids.Count - 1); i >= 0; i--)
            {
                if (!anwendung.Entfernt.ContainsKey(kennungen.Ids[i]))
                {
                    kennung = kennungen.Ids[i];
                    einfuegeIndex = i + 1;
                    break;
                }
            }
            // Trailing dots and closing parentheses are stripped from the number, so "3." and "3)"
            // both become "3".
            liste.Add(new UebergangeneZeile(u.Nummer.TrimEnd('.', ')'), u.Bezeichnung, u.Langtext, u.Einheit,
                u.Menge, new Markierung(u.Rahmen.Seite, u.Rahmen.X, u.Rahmen.Y, u.Rahmen.Breite, u.Rahmen.Hoehe),
                einfuegeIndex, kennung, u.Zeilen));
        }
        return liste;
    }

    /// <summary>Übernimmt eine übergangene Zeile ohne Betrag als Position – nur für diesen Beleg.
    /// Liefert eine Meldung, wenn die Zeile nicht mehr bereitsteht, einen mit „GESPEICHERT|“
    /// eingeleiteten Hinweis oder null.</summary>
    public string? UebernimmUebergangene(WartenderBeleg beleg, int seite, double y)
    {
        PruefAnsicht ansicht = Erzeuge(beleg);
        UebergangeneZeile? zeile = ansicht.UebergangeneZeilen
            .FirstOrDefault(z => z.Rahmen.Seite == seite && Math.Abs(z.Rahmen.Y - y) <= 1);
        if (zeile == null)
            return "Diese Zeile steht nicht mehr zur Übernahme bereit - der Beleg wurde neu gelesen.";
        LegeUebergangeneAn(beleg, ansicht, zeile, true);
        using (Protokoll.FuerProfil(beleg.ProfilName))
            Protokoll.Info($"Prüffenster: Zeile ohne Betrag „{Kuerze(zeile.Bezeichnung)}“ als Position übernommen (nur {Path.GetFileName(beleg.PdfPfad)}).");
        string? hinweis = ZaehleBetraglosUebernahme(beleg, ansicht.Vorlage);
        // The caller recognises the "GESPEICHERT|" prefix and separates the hint from a plain
        // failure message.
        if (hinweis != null)
            return "GESPEICHERT|" + hinweis;
        return null;
    }
}
