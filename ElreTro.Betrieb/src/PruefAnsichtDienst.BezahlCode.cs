using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;
using ElreTro.Pdf;

namespace ElreTro.Betrieb;

/// <summary>
/// Liefert dem Prüffenster, was es zu einem wartenden Beleg braucht, und merkt Änderungen
/// daraus (etwa den Platz des Bezahl-Codes) in der Vorlage.
/// </summary>
public sealed partial class PruefAnsichtDienst :
    IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle, ILayoutwerkzeugQuelle,
    ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle,
    IZuKlaerenQuelle, INachbauQuelle
{
    public PruefAnsichtDienst(Arbeitsumgebung umgebung)
    {
        _umgebung = umgebung ?? throw new ArgumentNullException(nameof(umgebung));
        // Leftover temporary files are cleared once each time a service instance is created.
        TempOrdnung.RaeumeAuf();
    }

    public Arbeitsumgebung Umgebung => _umgebung;

    /// <summary>
    /// <b>Merkt</b> einen Platzwunsch für den Bezahl-Code in der <b>Vorlage des Belegs</b>
    /// (oder im angegebenen Layout) als neue Fassung – völlig wie eine
    /// <see cref="VorlagenAenderung"/>. Ohne Platz rückt der Code wieder automatisch zum Betrag.
    /// </summary>
    private VorlagenAenderung MerkeBezahlCodePlatz(
        WartenderBeleg beleg, BezahlCodePlatz? platz, string? layout)
    {
        ProfilBetrieb? betrieb = FindeBetrieb(beleg);
        RechnungTemplate? vorlage;
        string? platzFehler = null;
        if (layout is null)
        {
            (vorlage, platzFehler) = LadeVorlage(beleg);
        }
        else
        {
            // The store is closed right after loading because a second store is opened below for
            // the versions and the save.
            using (SqliteTemplateStore? geschlossen = betrieb?.OeffneVorlagen())
            {
                vorlage = geschlossen?.Lade(layout);
                if (vorlage is null)
                {
                    platzFehler = "Layout „" + layout + "“ gibt es nicht mehr.";
                }
            }
        }

        if (vorlage is null)
        {
            return VorlagenAenderung.Fehlschlag(platzFehler);
        }

        if (vorlage.NurLesbar)
        {
            return VorlagenAenderung.Fehlschlag("Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.");
        }

        using SqliteTemplateStore store = betrieb!.OeffneVorlagen();
        // The highest stored version of this template name is the base version of the change; zero
        // means nothing has been stored for this name yet.
        int versionVorher = store.LadeVersionen(vorlage.Name).Select(v => v.Version).DefaultIfEmpty(0).Max();
        if (versionVorher == 0)
        {
            // A template without any stored version is first saved unchanged with an empty note,
            // so the placement change becomes a second version and versionVorher names a version
            // that really exists.
            store.Speichere(vorlage, "", false);
            versionVorher = store.LadeVersionen(vorlage.Name).Select(v => v.Version).DefaultIfEmpty(0).Max();
        }

        // Position and size are rounded to one decimal place before saving, e.g. 12.345 becomes
        // 12.3. A null placement clears the field, so the code falls back to its automatic place
        // next to the amount.
        vorlage.BezahlCode = platz is null ? null : new BezahlCodePlatz(
            Math.Round(platz.Links, 1),
            Math.Round(platz.Oben, 1),
            Math.Round(platz.Groesse, 1));

        // Size is in points and is shown in centimetres: 72 points are 2.54 cm, so a size of 85
        // gives 85 / 72 * 2.54 = 3.0 cm, formatted with a German decimal comma.
        string was = platz is null
            ? "Bezahl-Code: Platz wieder automatisch beim Betrag"
            : "Bezahl-Code platziert ("
              + (platz.Groesse / 72d * 2.54d).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + " cm)";
        // A false return from Speichere is treated the same as a read-only template from a newer
        // version, so it yields the same failure text as the NurLesbar check.
        if (!store.Speichere(vorlage, "Im Prüffenster: " + was, false))
        {
            return VorlagenAenderung.Fehlschlag("Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.");
        }

        using (Protokoll.FuerProfil(beleg.ProfilName))
        {
            Protokoll.Info($"Vorlage '{vorlage.Name}' geändert: {was} (Prüffenster).");
        }

        return new VorlagenAenderung(
            Fehler: null,
            Meldung: was + " – gilt für alle Belege des Layouts „" + vorlage.Name + "“.",
            vorlage.Name,
            versionVorher,
            Array.Empty<PositionsKorrektur>(),
            Array.Empty<PositionsWerte>())
        { VersionNachher = vorlage.GeleseneVersion };
    }

    /// <summary>
    /// Wo der Code <i>künftig</i> steht, mit seiner Größe <b>in Zentimetern</b>.
    /// </summary>
    public static string BezahlCodePlatzText(BezahlCodePlatz platz) =>
        "Bezahl-Code künftig an diesem Platz (" +
        (platz.Groesse / 72d * 2.54d).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + " cm)";

    /// <summary>
    /// Dieselbe Merk-Stelle, aber für ein ausdrücklich genanntes Layout
    /// (<see cref="MerkeBezahlCodePlatz(WartenderBeleg, BezahlCodePlatz?, string?)"/>); der
    /// Platz kommt aus dem abgelegten Eintrag.
    /// </summary>
    private string MerkeBezahlCodePlatzFuersLayout(
        WartenderBeleg beleg, AblageEintrag eintrag, string layout)
    {
        BezahlCodeBeleg? codeBeleg = BezahlCodeBeleg.Lies(eintrag.Wert);
        // A placement that is switched off (Aus) counts as no placement at all.
        BezahlCodePlatz? platz = codeBeleg is { Aus: false } ? codeBeleg.Platz : null;
        if (platz is null)
        {
            return "Kein Platz.";
        }

        return MerkeBezahlCodePlatz(beleg, platz, layout).Fehler;
    }

    private ProfilBetrieb? FindeBetrieb(WartenderBeleg beleg)
    {
        var profile = new ProfilVerwaltung(_umgebung).LadeAlleDrucker();
        return profile
            .Where(d => d.Firma.Name == beleg.ProfilName && d.Drucker.Name == beleg.DruckerName)
            .Select(d => new ProfilBetrieb(d.Firma, d.Drucker, _umgebung))
            .FirstOrDefault();
    }

    private RechnungTemplate? LadeGespeichert(ProfilBetrieb betrieb, string name)
    {
        // A missing template database file yields null and no store is opened, so nothing is
        // created on disk.
        if (!File.Exists(betrieb.TemplateDbDatei))
        {
            return null;
        }

        // The value 12 and the two nulls are fixed arguments for a read-only load.
        using var store = new SqliteTemplateStore(betrieb.TemplateDbDatei, RechnungTemplate.BekannteFormatVersion, null, null, _umgebung);
        return store.Lade(name);
    }

    /// <summary>
    /// Die Ansicht ohne weitere Vorgaben.
    /// </summary>
    public PruefAnsicht Erzeuge(WartenderBeleg beleg)
    {
        return Erzeuge(beleg, null, null, null);
    }

    /// <summary>
    /// Setzt das Wörterbuch aus der Vorlagen-Datenbank des Belegs in Kraft, bis das Ergebnis
    /// entsorgt wird.
    /// </summary>
    public IDisposable Woerterbuch(WartenderBeleg beleg)
    {
        return LabelLexikon.AusVorlagenDb(FindeBetrieb(beleg)?.TemplateDbDatei,
            _umgebung).Gilt();
    }

    /// <summary>
    /// Schnappschuss der Dateien, die über die Prüfung hinaus einfließen (Profil, Stammdaten,
    /// Kunden, Vorlage, Korrekturen/Protokoll des Belegs).
    /// </summary>
    public string Stand(WartenderBeleg beleg)
    {
        return Stand(_umgebung, beleg.ProfilName, beleg.PdfPfad);
    }

    public static string Stand(Arbeitsumgebung umgebung, string profil, string pdf)
    {
        ArgumentNullException.ThrowIfNull(umgebung);
        string Datei(string pfad)
        {
            var f = new FileInfo(pfad);
            // Each file adds last write time in ticks plus its length, or "-" if it is missing.
            // Any change to either value changes the whole snapshot string.
            return f.Exists ? $"{f.LastWriteTimeUtc.Ticks}:{f.Length}" : "-";
        }

        // The order of the six entries is fixed, so two snapshots can be compared as plain
        // strings.
        return string.Join('|',
            Datei(umgebung.ProfilDateiFuer(profil)),
            Datei(umgebung.StammdatenDateiFuer(profil)),
            Datei(umgebung.KundenDateiFuer(profil)),
            Datei(umgebung.TemplateDbFuer(profil)),
            Datei(BelegKorrekturen.DateiFuer(pdf)),
            Datei(BelegKorrekturen.ProtokollDateiFuer(pdf)));
    }

    /// <summary>
    /// <b>Gespiegelt</b>: <c>Menge</c> und <c>Gesamt</c> negativ, <c>Einzelpreis</c>
    /// bleibt ein Preis.
    /// </summary>
    internal static PruefPosition Gespiegelt(PruefPosition p) => p with
    {
        Menge = -p.Menge,
        Gesamt = -p.Gesamt
    };

    /// <summary>
    /// Wie ein Wert <b>gedruckt</b> wird: bei einer Gutschrift mit Minus
    /// (<c>GutschriftMitMinus</c>) mit umgekehrtem Vorzeichen.
    /// </summary>
    internal static decimal WieGedruckt(PruefAnsicht ansicht, decimal wert) =>
        ansicht.GutschriftMitMinus ? -wert : wert;

    /// <summary>
    /// Der gelesene Nettobetrag (<see cref="VerarbeitungsErgebnis.ExtrahierteWerte"/>) ohne
    /// Euro-Zeichen und ohne Vorzeichen; <c>null</c>, wenn er fehlt oder nicht lesbar ist.
    /// </summary>
    internal static decimal? NettoWieGedruckt(VerarbeitungsErgebnis? ergebnis)
    {
        if (ergebnis is null
            || !ergebnis.ExtrahierteWerte.TryGetValue(RegionRolle.NettoSumme, out ExtrahierterWert? netto)
            || netto.Seite <= 0)
        {
            return null;
        }

        if (!RechnungsExtraktor.TryParseDezimal(
                netto.Wert.Replace("€", string.Empty).Trim(), out decimal wert))
        {
            return null;
        }

        // The sign is dropped because WieGedruckt decides separately how the value is printed.
        return Math.Abs(wert);
    }

    /// <summary>
    /// Plant die Vorschau des Bezahl-Codes – bei eingestelltem Briefpapier auf dem damit
    /// verbundenen PDF, und scheitert das, auf dem Beleg allein.
    /// </summary>
    private static BezahlCodeVorschau? BezahlCodeVorschau(
        WartenderBeleg beleg,
        ProfilBetrieb? betrieb,
        Invoice rechnung,
        Stammdaten? stammdaten,
        Kunde? kunde,
        RechnungTemplate? vorlage,
        BezahlCodeBeleg? wunsch)
    {
        BezahlCodeVorschau? Plane(string pdf)
        {
            return BezahlCodePlaner.Vorschau(pdf, rechnung, stammdaten,
                kunde?.OhneBezahlCode ?? false, vorlage?.BezahlCode, DateTime.Today, wunsch: wunsch,
                gestaltung: BezahlCodeGestaltung.Fuer(betrieb?.Drucker, stammdaten));
        }

        string? mitBriefpapier = null;
        try
        {
            string pdf = beleg.PdfPfad;
            BriefpapierEinstellungen? papier = betrieb?.Drucker.Briefpapier;
            // Letterhead is merged only when at least one page is configured. The merged file goes
            // to a unique temp path so that parallel previews do not collide.
            if (papier is not null && papier.Seiten.Count > 0)
            {
                mitBriefpapier = Path.Combine(
                    Path.GetTempPath(), "brarito-zugferd-briefpapier", Guid.NewGuid().ToString("N") + ".pdf");
                Directory.CreateDirectory(Path.GetDirectoryName(mitBriefpapier)!);
                BriefpapierMerger.Verbinde(betrieb!.Umgebung,
                    beleg.PdfPfad, mitBriefpapier, beleg.ProfilName, beleg.DruckerName, papier);
                pdf = mitBriefpapier;
            }

            return Plane(pdf);
        }
        catch (Exception ex) when (
            ex is IOException or InvalidOperationException or ArgumentException
                or UnauthorizedAccessException or UglyToad.PdfPig.Core.PdfDocumentFormatException)
        {
            // Eine nicht planbare Grundlage liest sich hier wie das Fehlen der Zeilen: ohne Code.
            Protokoll.Warnung("Prüffenster: Bezahl-Code nicht planbar (" + ex.Message + ").");
            // Without letterhead there is nothing to retry, so any planning failure simply means
            // no code is shown.
            if (mitBriefpapier is null)
            {
                return null;
            }

            // Das Briefpapier darf den Code nicht wegnehmen: nochmal ohne den Verbund planen.
            try { return Plane(beleg.PdfPfad); }
            catch (Exception ex2) when (ex2 is IOException or InvalidOperationException
                or ArgumentException or UnauthorizedAccessException or UglyToad.PdfPig.Core.PdfDocumentFormatException)
            {
                return null;
            }
        }
        finally
        {
            // The temp file is always removed, whether planning worked or failed. Cleanup failures
            // are swallowed so they cannot hide the result.
            if (mitBriefpapier is not null)
            {
                try { File.Delete(mitBriefpapier); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Der Hinweis auf eine <b>frühere Fassung</b>: Wurde ein Beleg mit derselben Nummer schon
    /// erledigt, sagt der Text, dass die neue Fassung die vorige ersetzt und ob sie im Archiv
    /// erhalten bleibt. Kam die Nummer noch nie vor, kommt <c>string.Empty</c>. Das Ergebnis
    /// wird 30 Sekunden lang gemerkt.
    /// </summary>
    internal static string FruehereFassungHinweis(
        Arbeitsumgebung umgebung, string profilName, Invoice rechnung, ProfilBetrieb? betrieb)
    {
        // Without an invoice number there is no document name to match against, so no hint is
        // given.
        if (string.IsNullOrWhiteSpace(rechnung.Nummer))
        {
            return string.Empty;
        }

        string belegname = VerarbeitungsDienst.Belegname(rechnung);
        string schluessel = profilName + "|" + belegname;
        // Cached hints are reused for 30 seconds per profile and document name, so the journal is
        // not read again on every refresh. Empty hints are cached too.
        if (FruehereFassungen.TryGetValue(schluessel, out (DateTime Zeit, string Hinweis) merk)
            && DateTime.Now - merk.Zeit < TimeSpan.FromSeconds(30))
        {
            return merk.Hinweis;
        }

        // The document name is compared case-insensitively. Only completed entries count as
        // earlier versions.
        var fruehere = BelegJournal.Lese(umgebung, profilName, DateTime.MinValue)
            .Where(e => e.Status == BelegStatus.Erstellt
                        && string.Equals(e.Belegname, belegname, StringComparison.OrdinalIgnoreCase))
            .ToList();

        string hinweis = string.Empty;
        if (fruehere.Count > 0)
        {
            var kultur = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
            // The date shown is that of the first matching journal entry, in the order
            // BelegJournal.Lese returns them.
            string wann = fruehere[0].Zeit.ToString("dd.MM.yyyy 'um' HH:mm", kultur);
            string anzahl = fruehere.Count == 1 ? string.Empty : $" ({fruehere.Count}× insgesamt)";
            bool archivVorhanden = !string.IsNullOrWhiteSpace(betrieb?.Drucker.Archiv?.Pfad);
            hinweis =
                $"{belegname} wurde schon am {wann} erstellt{anzahl}. "
                + $"Die neue Fassung ersetzt die Datei im Rechnungsordner und in der Mail. "
                + (archivVorhanden
                    ? "Im Archiv bleibt die vorige als frühere Version erhalten."
                    : "Es ist kein Archivordner eingestellt – die vorige Fassung bleibt nicht erhalten.")
                + " Schon verschickt? Dann ist eine Rechnungskorrektur der richtige Weg.";
        }

        FruehereFassungen[schluessel] = (DateTime.Now, hinweis);
        return hinweis;
    }

    /// <summary>Lädt die Stammdaten des Betriebs; fehlen sie oder sind sie nicht lesbar, <c>null</c>.</summary>
    private static Stammdaten? LadeStammdatenOderNull(ProfilBetrieb? betrieb)
    {
        if (betrieb is null || !File.Exists(betrieb.StammdatenDatei))
        {
            return null;
        }

        try
        {
            return StammdatenDienst.Lade(betrieb.StammdatenDatei);
        }
        catch (Exception ex) when (
            ex is IOException or InvalidOperationException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Der Verarbeiter für die Prüfung, eingestellt nach Stammdaten und Drucker des Betriebs
    /// (Nullpositionen, Absender, Briefpapier) und, falls vorhanden, nach den Korrekturen des Belegs.
    /// </summary>
    private static BelegVerarbeiter NeuerVerarbeiter(
        ProfilBetrieb betrieb, SqliteTemplateStore? store, Stammdaten? stammdaten, bool eigenerBeleg,
        IReadOnlyList<FeldKorrektur>? korrekturen = null, bool absenderPruefen = true)
    {
        return new BelegVerarbeiter(store, null, betrieb.Drucker.Langtext,
            Absender.AusStammdaten(stammdaten), null)
        {
            NullZaehlerAlsPosition = stammdaten?.NullZaehlerAlsPosition ?? true,
            Nullpositionen = stammdaten?.Nullpositionen ?? true,
            PruefeAbsenderMerkmale = !eigenerBeleg && absenderPruefen,
            MitBriefpapier =
                VerarbeitungsDienst.HatBriefpapier(betrieb.Drucker.Briefpapier),
            BriefpapierWoerter = VerarbeitungsDienst.BriefpapierText(
                betrieb.Umgebung, betrieb.Profil.Name, betrieb.Drucker.Name, betrieb.Drucker.Briefpapier),
            EigeneFirmaAlsKunde = eigenerBeleg,
            FuerDiesenBeleg = korrekturen is null ? null
                : BelegRegeln.Fuer(korrekturen)
        };
    }

    /// <summary>
    /// Die gemeinsame Plausibilitätsprüfung aus <see cref="PositionsPlausibilitaet"/> –
    /// ohne die bereits <b>von Hand geänderten</b> Posten und ohne die, zu denen schon eine
    /// Aktion oder ein Wert vorliegt; dazu die Abgleichshinweise zu gelesenen Posten.
    /// </summary>
    internal static IReadOnlyList<PositionsWarnung> Plausibilitaet(
        IReadOnlyList<PruefPosition> positionen,
        IReadOnlyList<PositionsKorrektur> aktionen,
        IReadOnlyList<PositionsWerte> werte,
        IReadOnlyList<PositionsWarnung>? abgleich = null)
    {
        // Items that already have an action or entered values are left out of the check, so
        // nothing is reported twice for them.
        var ausgenommen = aktionen.Select(a => a.Nummer)
            .Concat(werte.Select(w => w.Nummer)).ToHashSet();
        var zuHand = positionen
            .Where(p => p.Herkunft
                is not PositionsHerkunft.Geaendert
                   and not PositionsHerkunft.Neu
                && !ausgenommen.Contains(p.Nummer))
            .ToList();
        // The label falls back to the description when the label is empty. A missing unit price
        // counts as 0 in the check.
        List<PositionsWarnung> hinweise = PositionsPlausibilitaet.Pruefe(zuHand
            .Select(p => new PositionsPlausibilitaet.Zeile(p.Nummer,
                string.IsNullOrWhiteSpace(p.Bezeichnung) ? p.Beschreibung : p.Bezeichnung,
                p.Menge, p.Einzelpreis ?? 0, p.Gesamt)).ToList()).ToList();
        // Der Abgleich gegen die Rechnung gilt nur für Posten aus dem Beleg – und nicht für
        // das, was schon gemeldet ist.
        foreach (PositionsWarnung warnung in abgleich ?? [])
        {
            // A reconciliation warning is added only for an item that was read from the document
            // and has no warning yet from the plausibility check.
            if (zuHand.Any(p => p.Nummer == warnung.Nummer
                    && p.Herkunft == PositionsHerkunft.Gelesen)
                && hinweise.All(h => h.Nummer != warnung.Nummer))
            {
                hinweise.Add(warnung);
            }
        }

        // The result is sorted by item number, whatever order the two sources produced.
        return hinweise.OrderBy(w => w.Nummer).ToList();
    }

}
