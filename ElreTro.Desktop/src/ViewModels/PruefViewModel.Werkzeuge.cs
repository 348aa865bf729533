namespace ElreTro.Desktop.ViewModels;

using Avalonia.Threading;
using ElreTro.Betrieb;
using ElreTro.Extraction;
using ElreTro.Pipeline;

public sealed partial class PruefViewModel
{
    /// <summary>
    /// Entscheidet vor einem Erstellen, ob der Prüfer dazwischenfunken soll.
    /// Sonst null: weiter wie immer.
    /// </summary>
    private ErstellHalt? VorDemErstellen(WartenderBeleg beleg, BelegAktion aktion, PruefAnsicht gezeigt,
                                         PruefLage lage)
    {
        var ausweg = IstAusweg(aktion);
        // Without an escape action, only a handover whose stored state differs from the state on
        // screen needs checking; every other action proceeds unchanged.
        if (!ausweg && (aktion != BelegAktion.AnAndereFirmaUebergeben || _dienst.Stand(beleg) == gezeigt.Stand)) return null;
        // Only an escape action is run here without creating; a handover with changed state is
        // re-read from the plain receipt below.
        var ergebnis = ausweg ? _dienst.FuehreOhneErstellen(beleg, aktion) : null;
        if (ergebnis is { Erledigt: true })
            return new ErstellHalt(ergebnis, [], ausweg);
        // An escape result that stops for any reason other than rework is shown as is, without
        // re-reading and comparing.
        if (ergebnis is not null && ergebnis.Bericht.Halt?.Art is not HaltArt.Nachfrage)
            return new ErstellHalt(ergebnis, [], ausweg);
        // The view is rebuilt from the receipt carrying the new reason, so the comparison with the
        // displayed view reflects the latest layouts and corrections.
        var ansicht = _dienst.Erzeuge(ergebnis is null ? beleg : beleg.MitGrund(ergebnis.Bericht));
        var geaendert = AenderungenDurchEingaben(gezeigt, ansicht, []);
        // Nothing changed and either no escape was used, or the rating confirms the escape cleared
        // the issue: creation goes ahead.
        if (geaendert.Count == 0 && (!ausweg
            || PruefBewertung.Bewerte(ansicht, lage).GeklaertNachAusweg))
            return null;
        // For a handover there is no run result yet, so a waiting result is built from the
        // receipt's current reason and stop cause.
        return new ErstellHalt(ergebnis ?? new NacharbeitErgebnis(false, new VerarbeitungsBericht {
            WartetAufPruefung = true, Fehler = beleg.Grund, Halt = beleg.Haltgrund }, null),
            geaendert, ausweg);
    }

    /// <summary>
    /// Zeigt, was die Änderung gebracht hat, statt blind zu erstellen. Bleibt etwas offen,
    /// wird nicht erstellt, und der Prüfer zeigt sofort das, was noch aussteht.
    /// </summary>
    private void ZeigeHalt(AktionsAngebot angebot, ErstellHalt halt)
    {
        // A finished result skips the stop message and is handled like any completed run.
        if (halt.Ergebnis.Erledigt) { Verarbeite(halt.Ergebnis, false); return; }
        var grund = halt.Ausweg
            ? $"„{angebot.Text}“ übernommen und neu gelesen"
            : "Neu gelesen, weil sich inzwischen Layouts, Firmen- oder Kundenangaben bzw. Korrekturen an diesem Beleg geändert haben";
        Verarbeite(halt.Ergebnis, false, wartetText: grund + ".");
        if (halt.Geaendert.Count == 0)
        {
            Meldung = $"{grund} – nicht erstellt, es ist noch etwas offen (siehe oben).";
            Protokolliere($"„{angebot.Text}“ – nicht erstellt, offen: {halt.Ergebnis.Bericht.Fehler}", false);
        }
        else
        {
            // At most three changed items are named in the message, followed by "…"; the log line
            // lists them all.
            Meldung = $"{grund} – dadurch hat sich {string.Join(", ", halt.Geaendert.Take(3))}" +
                      $"{(halt.Geaendert.Count > 3 ? " …" : string.Empty)} " +
                      $"geändert. Bitte ansehen, dann „{HauptAktion?.Text ?? "E-Rechnung erstellen"}“ klicken.";
            MeldungIstFehler = false;
            Protokolliere($"„{angebot.Text}“ – nicht erstellt, geändert hat sich {string.Join(", ", halt.Geaendert)}.", false);
        }
    }

    /// <summary>
    /// Führt eine Rückfrage im Hintergrund aus und verändert erst danach die Anzeige.
    /// </summary>
    private async void Starte<T>(Func<T> arbeit, Action<T> danach)
    {
        // A second call while one is running does not queue its work; it only clears the one-shot
        // "no history" flag so it cannot leak into a later run.
        if (Laeuft) { _naechsteOhneVerlauf = false; return; }
        Laeuft = true;
        // Each run gets a fresh number; the finally block only clears Laeuft if no newer run has
        // started since, so a late finish cannot unlock a run still in progress.
        var lauf = ++_lauf;
        Meldung = "Einen Moment …";
        MeldungIstFehler = false;
        var beleg = Beleg;    // Die zu der Rückfrage gehörende Vorlage, auch wenn später gesprungen wird.
        // Ob die Änderung aufgeschrieben wird, steht schon jetzt fest.
        var aufzeichnen = !_naechsteOhneVerlauf;
        _naechsteOhneVerlauf = false;
        var davor = _ansicht.Aenderungen;    // Zu diesem Stand wird verglichen, auch wenn die Rückfrage im Hintergrund läuft.
        // The document's correction state before and after the work, for the history step.
        BelegStand? vorher = aufzeichnen ? StandVon(beleg) : null;
        BelegStand? nachher = null;
        try
        {
            // With _sofort set the work runs inline on the calling thread, so the whole run
            // completes synchronously; otherwise it runs on the thread pool and the continuation
            // comes back here.
            var wert = _sofort ? arbeit() : await Task.Run(arbeit);
            if (aufzeichnen) nachher = StandVon(beleg);
            Meldung = string.Empty;
            // Laeuft is cleared before danach runs, so the follow-up can itself start another
            // action or edit without being rejected by the guard above.
            Laeuft = false;
            // Was danach geschieht, wird als ein Bearbeitungsschritt aufgezeichnet.
            var schritt = aufzeichnen ? OeffneSchritt(beleg, vorher, nachher) : null;
            // The previous open step is restored in finally, so nested Starte calls inside danach
            // record into their own step and hand the outer one back afterwards.
            var voriger = _offenerSchritt;
            _offenerSchritt = schritt;
            try { danach(wert); }
            finally
            {
                _offenerSchritt = voriger;
                if (schritt is not null)
                    SchliesseSchritt(schritt, davor, MeldungIstFehler ? string.Empty : Meldung);
            }
        }
        catch (Exception ex)
        {
            // A failure in the work or in danach ends up here; the step opened above has already
            // been closed by the inner finally.
            Meldung = FehlerText.Meldung("Die Aktion", ex);
            MeldungIstFehler = true;
            Protokolliere("Fehler: " + ex, true);
        }
        finally
        {
            if (lauf == _lauf) Laeuft = false;
        }
    }

    /// <summary>Gemeinsame Nachbehandlung nach einem Probelauf.</summary>
    private void Verarbeite(NacharbeitErgebnis ergebnis, bool erstellt, string? ersatzText = null,
                            bool neuGelesen = false, string? wartetText = null)
    {
        if (ergebnis.Erledigt)
        {
            // Receipt number and target file are read before switching, because
            // AktualisiereBelegliste and Wechsle replace the view and receipt.
            var belegnr = _ansicht.Felder.FirstOrDefault(f => f.Schluessel == "Belegnummer")?.Wert ?? string.Empty;
            var zieldatei = ergebnis.Bericht.ZielPdf ?? string.Empty;
            Erledigt = true;
            var erledigt = Beleg;    // Der Stand, den der Lauf verarbeitet hat.
            // The index is taken before the list refresh, so the search for the next receipt
            // starts where the finished one stood.
            var naechsterIndex = Index;
            AktualisiereBelegliste();
            BelegErledigt?.Invoke(erledigt);
            var uebergabe = ergebnis.UebergebenAls;
            // The handed-over receipt is only shown if its PDF still exists on disk.
            if (uebergabe is not null && File.Exists(uebergabe.PdfPfad))
            {
                // Der übergebene Beleg wird gleich im Prüfer gezeigt.
                Wechsle(uebergabe);
                ZeigeErfolg(ErfolgText(erstellt, zieldatei, belegnr,
                                               $"hier ist er ({BelegNavText})", ersatzText));
            }
            else
            {
                // Gewechselt statt beendet, wenn noch etwas offen ist.
                var naechster = _belegliste is not null
                    ? _liste.Skip(Math.Max(0, naechsterIndex)).FirstOrDefault(b => b != erledigt) ?? _liste.FirstOrDefault(b => b != erledigt)
                    : null;
                // Zieht das Mailversenden nach, kommt die Fertig-Karte erst, wenn es ausgegangen ist:
                // sie behauptet einen vollständig erledigten Beleg, und bis dahin ist er das nicht.
                var mailFehler = erstellt ? ergebnis.Bericht.MailFehler : string.Empty;
                var hatMail = erstellt && ergebnis.Bericht.MailBetreff.Length > 0;
                // The finish card appears only after the last receipt of a real creation without
                // substitute text, and only when mail failed or no mail was sent and the card is
                // wanted.
                if (naechster is null && erstellt && ersatzText is null && (mailFehler.Length > 0 || !hatMail && FertigKarteErwuenscht))
                {
                    ZeigeFertig(ErfolgText(erstellt, zieldatei, belegnr, null, null), zieldatei, mailFehler);
                }
                else if (naechster is null)
                {
                    Meldung = ErfolgText(erstellt, zieldatei, belegnr, null, ersatzText);
                    MeldungIstFehler = false;
                    Geschlossen?.Invoke();
                }
                else
                {
                    Wechsle(naechster);
                    if (mailFehler.Length > 0)
                        ZeigeMailFehler(ErfolgText(erstellt, zieldatei, belegnr, null, ersatzText) + ". " + MailFehlerText(mailFehler, zieldatei));
                    else
                        ZeigeErfolg(ErfolgText(erstellt, zieldatei, belegnr, BelegNavText, ersatzText));
                }
            }
        }
        else
        {
            MeldungIstFehler = true;
            if (erstellt)
                Protokolliere($"Nicht erstellt, der Beleg wartet weiter: {ergebnis.Bericht.Fehler}", false);
            // If the PDF is gone there is nothing to re-read; only the reason is reported.
            if (File.Exists(Beleg.PdfPfad))
            {
                // Der Beleg bekommt den neuen Grund und wird neu gelesen, damit die Anzeige zum
                // aktuellen Stand passt.
                Beleg = Beleg.MitGrund(ergebnis.Bericht);
                _gespeichert = false;
                // Cached page images and the XML are dropped because they belong to the previous
                // reading of this receipt.
                _ansicht = ErzeugeOderNotansicht(Beleg);
                _bilder.Clear();
                _xml = null;
                MeldeXml();
                Uebernimm();
                Meldung = wartetText ?? (neuGelesen
                    ? "Neu gelesen – bitte ansehen. Erstellt wird erst mit „E-Rechnung erstellen“."
                    : "Nicht erstellt – es ist noch etwas offen (siehe oben).");
                // Eine Hinweismeldung nach dem Einlesen ist kein Fehler.
                MeldungIstFehler = wartetText is null && !neuGelesen;
            }
            else
            {
                Meldung = "Nicht verarbeitet: " + ergebnis.Bericht.Fehler;
            }
        }
    }

    /// <summary>Öffnet die Tabellenbearbeitung des Layouts.</summary>
    public Befehl LayoutBearbeitenBefehl => _layoutBearbeitenBefehl ??= new Befehl(() =>
    {
        if (TabelleGewaehlt || Laeuft) return;
        Reiter = 0;
        OeffneTabelle();
    });

    /// <summary>Die Karte bietet das Bearbeiten an, solange noch keine Tabelle bearbeitet wird.</summary>
    public bool LayoutBearbeitenSichtbar => !TabelleGewaehlt;

    /// <summary>Ob der Position-Rahmen die Vorschau umschließt; nicht in der Zahllast-Sicht.</summary>
    public bool RahmenUmrahmtPosition => !BezahlCode.BezahlCodeSicht;

    /// <summary>Ob die Tabellenkarte steht: bei gewählter Tabelle, aber nicht in der Zahllast-Sicht.</summary>
    public bool TabellenKarteSichtbar => TabelleGewaehlt && !BezahlCode.BezahlCodeSicht;

    /// <summary>
    /// Verlässt die Zahllast-Sicht und setzt die Zieh- und Griffzustände der Tabelle zurück.
    /// </summary>
    private void VerlasseBezahlCodeSicht()
    {
        if (_tabelle is null || !BezahlCode.BezahlCodeSicht) return;
        BezahlCode.VerlasseSicht();
        _aufziehen = false;
        _umrahmen = false;
        _aktiverGriff = null;
        MeldeTabelle();
        BaueMarkierungen();
    }

    /// <summary>Darf die Seite vom Rand aus angefasst werden?</summary>
    public bool UmrahmenMoeglich(double x, double y)
        => PositionUmrahmenSichtbar && !TabelleAufziehenAktiv && IstInTabelle(x, y);

    /// <summary>Vorgemerkte Änderungen am Erkennen.</summary>
    private bool HatVorgemerktes => Layoutwerkzeuge.HatVorgemerktes;

    /// <summary>
    /// Beendet die Bearbeitung und nimmt auf, was geändert wurde. Ohne Änderung zählt das
    /// bisherige Layout.
    /// </summary>
    private void SpeichereBearbeitung(Action? danach)
    {
        if (Laeuft || _tabelle is null) return;
        if (BezahlCode.Geaendert)
        {
            // Saving the payment-code correction continues asynchronously; the remaining saves
            // follow in WeiterNachBezahlCode.
            BezahlCode.Speichere(meldung => WeiterNachBezahlCode(meldung, danach));
            return;
        }
        if (TabelleAmBelegOffen)
        {
            UebernimmTabelleAmBeleg(true, danach, true);
            return;
        }
        if (_vorschauAktiv) { TabelleUebernehmen(true, danach); return; }
        // A table for a new layout is not finished through this path; nothing happens and danach
        // is not called.
        if (TabelleNeuesLayout) return;
        if (HatVorgemerktes)
        {
            Layoutwerkzeuge.WendeVorgemerktesAn(() => ZeigeTabelle(null, null), danach);
            return;
        }
        ZeigeTabelle(null, null);
        Meldung = "Layout unverändert – weiter mit dem Beleg.";
        MeldungIstFehler = false;
        danach?.Invoke();
    }

    /// <summary>
    /// Macht nach dem Speichern der Zahllast-Korrektur weiter mit dem, was sonst noch zu speichern ist.
    /// </summary>
    private void WeiterNachBezahlCode(string meldung, Action? danach)
    {
        if (TabelleAmBelegOffen)
        {
            UebernimmTabelleAmBeleg(true, danach, true);
            return;
        }
        if (_vorschauAktiv) { TabelleUebernehmen(true, danach); return; }
        if (HatVorgemerktes)
        {
            Layoutwerkzeuge.WendeVorgemerktesAn(() => ZeigeTabelle(null, null), danach);
            return;
        }
        ZeigeTabelle(null, null);
        LadeNeuOhneFeld(meldung);
        danach?.Invoke();
    }


    /// <summary>
    /// Holt die letzte Bearbeitung zurück.
    /// </summary>
    private void GeheZurueck()
    {
        if (Laeuft) return;
        // Auf der Zahllast-Sicht holt der Zurückknopf zuerst deren vorige Form zurück.
        if ((BezahlCode.BezahlCodeSicht || _verlauf.Count == 0) && BezahlCode.Zurueck())
            return;
        if (_verlauf.Count == 0) return;
        // Der jüngste Schritt kommt zurück.
        var s = _verlauf[^1];
        _verlauf.RemoveAt(_verlauf.Count - 1);
        _spaltenHinweis = null;
        // A step with its own undo action is reversed by it; otherwise its preview is restored or,
        // failing that, the preview is discarded.
        if (s.Zurueck is not null) { s.Zurueck(); MeldeBearbeitung(); return; }
        // War der Schritt eine Vorschau, kommt diese Vorschau wieder.
        if (s.WarVorschau && s.Entwurf is not null)
        {
            // Marks the next preview as coming from undo, so it is not recorded as a new step.
            _rueckgaengig = true;
            ZeigeVorschau(s.Entwurf with { Muster = s.Muster });
            return;
        }
        VerwirfVorschau(true);
    }

    /// <summary>Einen Bearbeitungsschritt zurück, wenn es einen gibt.</summary>
    public bool BearbeitungZurueck()
    {
        // Reports false outside table editing or when neither table history nor the payment view
        // can undo.
        if (!TabelleGewaehlt || _verlauf.Count == 0 && !BezahlCode.KannZurueck) return false;
        GeheZurueck();
        return true;
    }

    /// <summary>Ob „Spalten wie gedruckt“ angeboten wird.</summary>
    public bool SpaltenWieGedrucktSichtbar
        => _tabelle is not null && _entwurf is null && !TabelleNeuesLayout && !WartetAufTabellenKlick;

    /// <summary>Die gedruckten Spalten mit der Umsatzsteuer.</summary>
    public IReadOnlyList<SpaltenZeile> SteuerSpalten
        => [.. TabellenSpalten.Where(z => z.IstBetragUst)];

    /// <summary>Ob es überhaupt derartige Spalten gibt, sonst zeigt die Fußzeile nichts dazu.</summary>
    public bool HatSteuerSpalten => SteuerSpalten.Count > 0;

    /// <summary>
    /// Was das Tabellen-Menü zeigt: das Rand-Menü der unteren Kante mit den Lese-Wahlen
    /// (siehe <see cref="RahmenMenue(TabellenGriffArt)"/>).
    /// </summary>
    public IReadOnlyList<TabellenMenuePunkt> TabellenMenue()
    {
        var punkte = RahmenMenue(TabellenGriffArt.Unten, true).ToList();
        // Bei offener Vorschau stehen „Übernehmen“ und „Verwerfen“ auch hier im Menü.
        if (punkte.Count > 0 && _vorschauAktiv)
        {
            // A "-" entry with no action acts as a separator before the preview commands.
            punkte.Add(new TabellenMenuePunkt("-", null, false, false));
            foreach (var aktion in new[] { KatalogAktion.Uebernehmen, KatalogAktion.Verwerfen })
            {
                var eintrag = AktionsKatalog.Eintrag(ObjektArt.Tabelle, aktion);
                var befehl = aktion == KatalogAktion.Uebernehmen ? TabelleUebernehmenBefehl : TabelleVerwerfenBefehl;
                punkte.Add(new TabellenMenuePunkt(eintrag.Text, () => befehl.Execute(null), false, false) { Tipp = eintrag.Hinweis });
            }
        }
        return punkte;
    }

    /// <summary>
    /// Die Punkte des Rand-Menüs an einem Griff; die Lese-Wahlen nur an der oberen Kante.
    /// </summary>
    public IReadOnlyList<TabellenMenuePunkt> RahmenMenue(TabellenGriffArt art) => RahmenMenue(art, art == TabellenGriffArt.Oben);

    /// <summary>
    /// Was ein Rand-Menü zeigt, wahlweise mit dem Block „Lesen“.
    /// </summary>
    private List<TabellenMenuePunkt> RahmenMenue(TabellenGriffArt art, bool mitLesen)
    {
        var punkte = new List<TabellenMenuePunkt>();
        if (_tabelle is null || _entwurf is null) return punkte;
        if (art == TabellenGriffArt.Unten && TabellenBereichSichtbar)
        {
            punkte.Add(new TabellenMenuePunkt("Wo endet die Tabelle?", null, false, false));
            for (int i = 0; i < TabellenEndeArten.Count; i++)
            { var n = i; punkte.Add(new TabellenMenuePunkt(TabellenEndeArten[i], () => { TabellenEndeIndex = n; }, TabellenEndeIndex == i, false)); }
        }
        if (TabellenBereichSichtbar)
        {
            punkte.Add(new TabellenMenuePunkt("Wie geht die Tabelle auf weiteren Seiten weiter?", null, false, false));
            for (int i = 0; i < TabellenFolgeseitenArten.Count; i++)
            { var n = i; punkte.Add(new TabellenMenuePunkt(TabellenFolgeseitenArten[i], () => { TabellenFolgeseitenIndex = n; }, TabellenFolgeseitenIndex == i, false)); }
            punkte.Add(new TabellenMenuePunkt("Auf jeder Seite", null, false, false));
            punkte.Add(new TabellenMenuePunkt("Fußzeile auf allen Seiten nie lesen", () => TabelleFusszeileNieLesen = !TabelleFusszeileNieLesen, TabelleFusszeileNieLesen, false));
            // Gemerkte Seitenränder lassen sich hier wieder entfernen.
            var ende = Raender.SeitenEnde;
            if (ende is not null)
                punkte.Add(new TabellenMenuePunkt($"Ende vor „{ende}“ nicht mehr merken", () => EntferneRand(SeitenKantenArt.Ende), false, false));
            var anfang = Raender.FolgeAnfang;
            if (anfang is not null)
                punkte.Add(new TabellenMenuePunkt($"Anfang nach „{anfang}“ nicht mehr merken", () => EntferneRand(SeitenKantenArt.Anfang), false, false));
        }
        punkte.Add(new TabellenMenuePunkt("Ganze Tabelle", null, false, false));
        punkte.Add(new TabellenMenuePunkt(AktionsKatalog.Text(ObjektArt.Tabelle, KatalogAktion.RahmenNeuZiehen),
            () => TabelleAufziehenBefehl.Execute(null), false, false));
        if (!TabelleNeuesLayout)
            punkte.Add(new TabellenMenuePunkt(AktionsKatalog.Text(ObjektArt.Tabelle, KatalogAktion.SpaltenWieGedruckt),
                GedruckteSpaltenSicht.SpaltenWieGedruckt, false, false));
        if (mitLesen) punkte.AddRange(LeseMenue());
        return punkte;
    }

    /// <summary>Die Wahlen über dem Lesen: die Schalter mit Auswahl und ihre Werte.</summary>
    private IEnumerable<TabellenMenuePunkt> LeseMenue()
    {
        if (_tabelle is null || _entwurf is null) yield break;
        // Bei offener Vorschau kommen die Wahlen aus dem Entwurf.
        if (_vorschauAktiv) { foreach (var punkt in EntwurfLeseMenue()) yield return punkt; yield break; }
        // Je Schalter mit Auswahl eine Überschrift und seine Wahlpunkte.
        foreach (var w in TabellenWerkzeuge.Where(w => w.HatAuswahl))
        {
            yield return new TabellenMenuePunkt(w.Text.Split(':')[0] + " (gilt fürs Layout mit „Fürs Layout merken“)", null, false, false);
            foreach (var punkt in w.Auswahl)
                yield return new TabellenMenuePunkt(punkt.Text[2..], () => punkt.Befehl.Execute(null), punkt.Gewaehlt, false);
        }
    }

    private IEnumerable<TabellenMenuePunkt> EntwurfLeseMenue()
    {
        var entwurf = _entwurf;
        // A draft built from a pattern offers no price or number choices.
        if (entwurf is null || _entwurf!.Muster is not null) yield break;
        // Preisbezug und Zahlenformat des Entwurfs; jede Wahl zeigt sofort eine neue Vorschau.
        var preise = entwurf.Preise ?? string.Empty; var format = entwurf.Zahlformat ?? string.Empty;
        var gilt = IstLayoutModus ? " (Vorschau sofort, gilt mit „Fürs Layout merken“)" : " (Vorschau sofort, gilt mit der Tabelle)";
        yield return new TabellenMenuePunkt("Preise" + gilt, null, false, false);
        foreach (var (text, wert) in new[] { ("netto (Preise ohne USt)", "netto"), ("brutto (Preise enthalten USt)", "brutto"), ("automatisch erkennen", string.Empty) })
            yield return new TabellenMenuePunkt(text, () => ZeigeVorschau(entwurf with { Preise = wert }), preise == wert, false);
        yield return new TabellenMenuePunkt("Zahlen" + gilt, null, false, false);
        foreach (var (text, wert) in new[] { ("1.234,56", "de"), ("1,234.56", "en"), ("in Cent (1234 = 12,34)", "cent"), ("automatisch", string.Empty) })
            yield return new TabellenMenuePunkt(text, () => ZeigeVorschau(entwurf with { Zahlformat = wert }), format == wert, false);
    }

    /// <summary>
    /// Der Punkt einer Spalte im Tabellenkopf, als Lage im Beleg: die Mitte der Spalte, knapp
    /// unter der Kopfkante.
    /// </summary>
    internal (double X, double Y)? KopfPunkt(string titelOderName)
    {
        if (_entwurf is not { Spalten: { } spalten } entwurf
            || TabellenHoehe(entwurf.KopfSeite) is not (var kopf, _)) return null;
        var spalte = spalten.FirstOrDefault(s => s.Titel == titelOderName)
                  ?? spalten.FirstOrDefault(s => s.Name == titelOderName);
        // Y is two units below the header edge plus one: kopf + 3, e.g. header at 100 gives 103; X
        // is the column midpoint, e.g. 40..60 gives 50.
        return spalte is null ? null : ((spalte.Von + spalte.Bis) / 2, kopf + 1 + 2);
    }

    /// <summary>
    /// Die Lage eines Rahmengriffs der Vorschau an einer Kante der Tabelle.
    /// </summary>
    internal (double Links, double Unten)? RahmenGriffPunkt(TabellenGriffArt art)
    {
        if (_entwurf is not { } entwurf) return null;
        // Der Kopfgriff liegt auf der Kopfseite, der Endgriff auf der Endseite, alle anderen auf der aktuellen Seite.
        var seite = art switch
        {
            TabellenGriffArt.Oben => entwurf.KopfSeite,
            TabellenGriffArt.Unten => entwurf.EndeSeite,
            _ => Seite,
        };
        if (TabellenHoehe(seite) is not (var kopf, var ende))
            return null;
        // Width always comes from the current page, even when the grip sits on the header or end
        // page.
        double breite = TabellenBreite(Seite).Item1;
        // The grip sits in the middle of the last 46 units of the width, but never left of 2:
        // width 200 gives (154 + 200) / 2 = 177; width 30 gives (2 + 30) / 2 = 16.
        var x = (Math.Max(2, breite - 46) + breite) / 2;
        // Kopf- und Folgeanfangsgriff sitzen auf der oberen Kante, alle anderen auf der unteren.
        return (x, art is TabellenGriffArt.Oben or TabellenGriffArt.FolgeAnfang ? kopf - 1 : ende);
    }

    /// <summary>
    /// Der Text des Vergleichs mit früheren Belegen.
    /// </summary>
    public string BearbeitungVergleichText
        => _bearbeitungVergleich?.Text ?? "Vergleich mit früheren Belegen läuft …";

    /// <summary>Ob ein bekanntes Muster anders aussieht als dieser.</summary>
    public bool BearbeitungVergleichAnders => _bearbeitungVergleich?.Anders is { Count: > 0 };

    /// <summary>
    /// Was anders aussieht, zeilenweise.
    /// </summary>
    public IReadOnlyList<string> BearbeitungVergleichZeilen => AblageZeile.Zeilen(_bearbeitungVergleich);

    /// <summary>
    /// Startet den Vergleich mit früheren Belegen im Hintergrund. Ein veralteter Lauf oder ein
    /// inzwischen gewechselter Beleg verwirft das Ergebnis.
    /// </summary>
    private async void StarteBearbeitungsVergleich(TabellenEntwurf entwurf)
    {
        var lauf = ++_bearbeitungVergleichLauf;
        _bearbeitungVergleich = null;
        MeldeBearbeitungsVergleich();
        var beleg = Beleg;    // Die Vorlage, deren Abweichung gezeigt wird, auch in dem Fall, dass weitergesprungen wird.
        AblageAbgleich Frage() => _dienst.VergleicheTabelle(beleg, entwurf);
        AblageAbgleich abgleich;
        // A failed comparison becomes an "impossible" result shown as text instead of throwing out
        // of this async void method.
        try { abgleich = _sofort ? Frage() : await Task.Run(Frage); }
        catch (Exception ex) { abgleich = AblageAbgleich.Unmoeglich("Vergleich mit früheren Belegen nicht möglich: " + ex.Message); }
        // The result is dropped if a newer comparison started or the shown receipt object changed
        // meanwhile; comparison is by reference, not by content.
        if (lauf != _bearbeitungVergleichLauf || !ReferenceEquals(Beleg, beleg)) return;
        _bearbeitungVergleich = abgleich;
        MeldeBearbeitungsVergleich();
    }

    private void MeldeBearbeitungsVergleich()
    {
        Melde(nameof(BearbeitungVergleichText));
        Melde(nameof(BearbeitungVergleichAnders));
        Melde(nameof(BearbeitungVergleichZeilen));
        Melde(nameof(TabellenEintragAbgleich));
        MeldeAblageKnopf();
    }

    /// <summary>
    /// Meldet alles, was sich nach einem zurückgeholten Bearbeitungsschritt geändert haben kann.
    /// </summary>
    private void MeldeBearbeitung()
    {
        MeldeBearbeitungsVergleich();
        Melde(nameof(LayoutBearbeitenSichtbar));
        Melde(nameof(SteuerSpalten));
        Melde(nameof(HatSteuerSpalten));
        Melde(nameof(SpaltenWieGedrucktSichtbar));
        MeldeLinsen();
    }

    /// <summary>
    /// Ob die Meldung eine Erfolgsmeldung ist, die nach kurzer Zeit von selbst wieder verschwindet.
    /// </summary>
    public bool MeldungIstErfolg
    {
        get => _meldungIstErfolg;
        private set => Setze(ref _meldungIstErfolg, value);
    }

    /// <summary>Die Erfolgsmeldung, die nach <see cref="ErfolgDauer"/> wegrutscht.</summary>
    private void ZeigeErfolg(string text)
    {
        Meldung = text;
        MeldungIstFehler = false;
        MeldungIstErfolg = true;
        // The counter ties the fade-out to this message; a newer success message invalidates
        // earlier timers.
        var nummer = ++_erfolgNummer;
        BlendeErfolgAus(nummer, text);
    }

    private async Task BlendeErfolgAus(int nummer, string text)
    {
        await Task.Delay(ErfolgDauer);
        // The delay finishes off the UI thread, so the reset is posted back to it.
        Dispatcher.UIThread.Post(() =>
        {
            // Nur, wenn inzwischen nichts Neues kam.
            if (nummer != _erfolgNummer || Meldung != text) return;
            Meldung = string.Empty;
            MeldungIstErfolg = false;
        });
    }

    /// <summary>Die Fertig-Karte, die nach dem letzten Beleg kommt.</summary>
    public bool FertigSichtbar => _fertigText.Length > 0;

    /// <summary>Ihr Text.</summary>
    public string FertigText => _fertigText;

}
