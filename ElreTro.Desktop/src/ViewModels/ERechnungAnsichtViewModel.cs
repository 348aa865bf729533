/*
 * Builds a read-only view of one opened e-invoice and runs its check and page rendering in the
 * background. The constructor turns `betrachter.Beleg` into ready-made display strings and row
 * collections, then starts `PruefeAsync`. For a PDF it also starts `LadeSeiten`, because the
 * side-by-side view is the initial one. When the check finishes, it fills `Befunde` and `Abgleich`
 * and sets `Stufe`, from which the result sign and the three brushes are derived. The `Sicht`
 * setter switches between side-by-side, data and XML views and loads the pages on first use. The
 * commands either change state here or raise events so the hosting window can save or close.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Pdf;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Eine geöffnete E-Rechnung. Belege und Einstellungen werden nicht dafür geändert.
/// </summary>
public sealed class ERechnungAnsichtViewModel : ViewModelBasis
{
    /// <summary>
    /// Source of all data, checks, page images and PDF bytes; every other member reads from it.
    /// </summary>
    private readonly ERechnungBetrachter _betrachter;
    /// <summary>
    /// Current view; kept in sync with the bound flags through the `Sicht` setter.
    /// </summary>
    private ERechnungSicht _sicht;
    private ERechnungStufe _stufe;
    /// <summary>
    /// Both result texts start with the "check running" wording built in the constructor and are
    /// replaced once `PruefeAsync` ends.
    /// </summary>
    private string _ergebnisTitel;
    private string _ergebnisText;
    private bool _detailsSichtbar;
    private bool _pruefungFertig;
    private bool _meldungIstFehler;
    /// <summary>Höchstens so viele Seiten werden gezeichnet: jede Seite kostet Zeit und Speicher.</summary>
    public const int MaxSeiten = 20;
    /// <summary>
    /// Null until the first page load starts; afterwards it is never reset, so pages are loaded at
    /// most once per instance.
    /// </summary>
    private System.Threading.Tasks.Task? _seitenLaden;

    /// <summary>Die Seiten der PDF als Bilder; leer bei reinem XML.</summary>
    public ObservableCollection<Bitmap> Seiten { get; } = [];

    private string _seitenHinweis = string.Empty;
    /// <summary>
    /// Query text built only when the check finds fatal findings or mismatches; empty means there
    /// is nothing to ask, which disables `RueckfrageBefehl`.
    /// </summary>
    private string _rueckfrage = string.Empty;
    private string _meldung = string.Empty;

    public ObservableCollection<ERechnungBefundZeile> Befunde { get; } = [];

    public ObservableCollection<ERechnungAbgleichZeile> Abgleich { get; } = [];

    /// <summary>Öffnet Dateien und Adressen mit anderen Programmen.</summary>
    public Action<string> OeffneAdresse { get; set; } = BelegeViewModel.OeffneMitWindows;

    /// <summary>Die eine Zeile, die in die Übersicht passt.</summary>
    public string Kurzergebnis { get; private set; } = string.Empty;

    public ERechnungAnsichtViewModel(ERechnungBetrachter betrachter, bool eigene = false)
    {
        _betrachter = betrachter;
        Eigene = eigene;
        // `IstPdf` must be set before `_sicht`, because the initial view depends on it: a PDF
        // opens side by side, plain XML opens in the data view.
        IstPdf = betrachter.Art == ERechnungQuelleArt.ZugferdPdf;
        _sicht = IstPdf ? ERechnungSicht.Nebeneinander : ERechnungSicht.Daten;
        // Shows the running state with no report or comparison yet; `PruefeAsync` overwrites both
        // texts.
        _ergebnisTitel = ERechnungPruefung.Ueberschrift(ERechnungStufe.Laeuft, null, null, eigene);
        _ergebnisText = ERechnungPruefung.Erklaerung(ERechnungStufe.Laeuft, null, null, eigene, string.Empty);

        var beleg = betrachter.Beleg;
        var waehrung = beleg.Waehrung;

        // Trim drops the stray space when either part is empty, e.g. an empty document type with
        // number "R-7" gives "R-7".
        Titel = $"{beleg.Belegart} {beleg.Nummer}".Trim();
        Dateiname = betrachter.Dateiname;
        // Any syntax other than "UBL" is labelled CII; for example, an XRechnung in UBL read from
        // an XML file gives "XML-Datei · UBL · XRechnung".
        QuelleText = (betrachter.Art == ERechnungQuelleArt.ZugferdPdf ? "ZUGFeRD-PDF (eingebettete XML)" : "XML-Datei")
            + " · " + (beleg.Syntax == "UBL" ? "UBL" : "CII")
            + (beleg.IstXRechnung ? " · XRechnung" : string.Empty);
        Absender = string.Join(" · ", beleg.Verkaeufer.Anschrift());
        Empfaenger = string.Join("\n", beleg.Kaeufer.Anschrift());
        var lief = beleg.Lieferanschrift;
        // A delivery address object with no address lines counts as absent, so
        // `HatLieferanschrift` stays false.
        Lieferanschrift = lief is not null && lief.Anschrift().Count > 0 ? string.Join(", ", lief.Anschrift()) : string.Empty;

        var angaben = new List<ERechnungWertZeile>
        {
            new("Nummer", beleg.Nummer, Fett: false),
            new("Datum", ERechnungAnzeige.Datum(beleg.Datum), Fett: false),
        };
        if (beleg.Leistungsdatum.HasValue)
        {
            angaben.Add(new("Leistungsdatum", ERechnungAnzeige.Datum(beleg.Leistungsdatum), Fett: false));
        }
        if (beleg.LeistungVon.HasValue || beleg.LeistungBis.HasValue)
        {
            angaben.Add(new("Leistungszeitraum", ERechnungAnzeige.Datum(beleg.LeistungVon) + " bis " + ERechnungAnzeige.Datum(beleg.LeistungBis), Fett: false));
        }
        if (beleg.Faelligkeit.HasValue)
        {
            angaben.Add(new("Fällig am", ERechnungAnzeige.Datum(beleg.Faelligkeit), Fett: false));
        }
        if (beleg.Leitweg.Length > 0)
        {
            angaben.Add(new("Leitweg-ID", beleg.Leitweg, Fett: false));
        }
        angaben.AddRange(beleg.Referenzen.Select(r => new ERechnungWertZeile(r.Art, r.Wert, Fett: false)));
        // Rows whose value is empty or only whitespace are dropped, including the number and date
        // rows, so the panel lists only filled-in data.
        Angaben = new ObservableCollection<ERechnungWertZeile>(angaben.Where(a => a.Wert.Trim().Length > 0));

        // Each line item becomes one row; article number, description, discount and
        // surcharges/deductions are stacked as separate lines in the detail text.
        Positionen = new ObservableCollection<ERechnungPositionZeile>(beleg.Positionen.Select(p =>
        {
            var teile = new List<string>();
            if (p.Artikelnummer.Length > 0)
            {
                teile.Add("Art.-Nr. " + p.Artikelnummer);
            }
            if (p.Beschreibung.Length > 0)
            {
                teile.Add(p.Beschreibung);
            }
            var rabatt = ERechnungAnzeige.Rabatt(p, waehrung);
            if (rabatt is { Length: > 0 })
            {
                teile.Add(rabatt);
            }
            teile.AddRange(p.ZuAbschlaege.Select(z => (z.IstZuschlag ? "Zuschlag " : "Abzug ") + z.Grund + ": " + ERechnungAnzeige.Geld(z.Betrag, waehrung)));
            return new ERechnungPositionZeile(
                p.Nr,
                p.Bezeichnung.Length > 0 ? p.Bezeichnung : "(ohne Bezeichnung)",
                string.Join("\n", teile),
                (ERechnungAnzeige.Menge(p.Menge) + " " + p.Einheit).Trim(),
                ERechnungAnzeige.Preis(p.Einzelpreis, waehrung),
                ERechnungAnzeige.Steuer(p.Kategorie, p.Steuersatz),
                ERechnungAnzeige.Geld(p.Betrag, waehrung));
        }));

        var summen = new List<ERechnungWertZeile>();
        // Local helper that adds a totals row only when the value exists, so missing totals leave
        // no empty rows.
        void Zeile(string name, decimal? wert, bool fett = false)
        {
            if (wert.HasValue)
            {
                summen.Add(new ERechnungWertZeile(name, ERechnungAnzeige.Geld(wert, waehrung), fett));
            }
        }
        Zeile("Summe der Positionen", beleg.Positionssumme);
        foreach (var abschlag in beleg.ZuAbschlaege)
        {
            // Deductions are stored as positive amounts and negated here; for example, a deduction
            // of 10 appears as -10 and a surcharge of 10 as +10.
            Zeile((abschlag.IstZuschlag ? "Zuschlag " : "Abzug ") + abschlag.Grund, abschlag.IstZuschlag ? abschlag.Betrag : -abschlag.Betrag);
        }
        Zeile("Netto", beleg.Netto);
        foreach (var steuer in beleg.Steuern)
        {
            // Tax lines are always added, even with zero amounts, and name both the rate and the
            // taxable base.
            summen.Add(new ERechnungWertZeile(
                "Umsatzsteuer " + ERechnungAnzeige.Steuer(steuer.Kategorie, steuer.Satz)
                + " auf " + ERechnungAnzeige.Geld(steuer.Basis, waehrung),
                ERechnungAnzeige.Geld(steuer.Betrag, waehrung),
                Fett: false));
        }
        Zeile("Steuer gesamt", beleg.Steuer);
        Zeile("Brutto", beleg.Brutto);
        // A null prepayment matches neither pattern, and zero is excluded too; for example, a
        // prepayment of 50 is shown as -50 under "Bereits gezahlt".
        if (beleg.Vorauszahlung is > 0m or < 0m)
        {
            Zeile("Bereits gezahlt", -beleg.Vorauszahlung);
        }
        Zeile("Rundung", beleg.Rundung);
        // The payable amount is the only bold totals row.
        Zeile("Zu zahlen", beleg.Zahlbetrag, fett: true);
        Summen = new ObservableCollection<ERechnungWertZeile>(summen);

        // Only tax groups that carry an exemption reason are listed, each prefixed with its
        // category name.
        Befreiungen = new ObservableCollection<string>(beleg.Steuern
            .Where(s => s.Befreiungsgrund.Length > 0)
            .Select(s => ERechnungAnzeige.Kategorie(s.Kategorie) + ": " + s.Befreiungsgrund));

        var zahlung = new List<ERechnungWertZeile>();
        // Every payment entry adds its own non-empty fields, so two payment means produce two
        // consecutive groups of rows without a separator.
        foreach (var z in beleg.Zahlungen)
        {
            void Zahlung(string name, string wert)
            {
                if (wert.Length > 0)
                {
                    zahlung.Add(new ERechnungWertZeile(name, wert, Fett: false));
                }
            }
            Zahlung("Zahlart", z.Zahlart);
            Zahlung("IBAN", z.Iban);
            Zahlung("BIC", z.Bic);
            Zahlung("Kontoinhaber", z.Kontoinhaber);
            Zahlung("Mandatsreferenz", z.Mandat);
            Zahlung("Gläubiger-ID", z.Glaeubiger);
            Zahlung("Belastetes Konto", z.BelastetesKonto);
        }
        if (beleg.Verwendungszweck.Length > 0)
        {
            zahlung.Add(new ERechnungWertZeile("Verwendungszweck", beleg.Verwendungszweck, Fett: false));
        }
        Zahlung = new ObservableCollection<ERechnungWertZeile>(zahlung);
        Zahlungsbedingung = beleg.Zahlungsbedingung;

        var v = beleg.Verkaeufer;
        var mehr = new List<string>();
        if (v.UStIdNr.Length > 0)
        {
            mehr.Add("USt-IdNr. " + v.UStIdNr);
        }
        if (v.Steuernummer.Length > 0)
        {
            mehr.Add("Steuernummer " + v.Steuernummer);
        }
        if (v.Register.Length > 0)
        {
            mehr.Add("Register " + v.Register);
        }
        if (v.Ansprechpartner.Length > 0)
        {
            mehr.Add("Ansprechpartner " + v.Ansprechpartner);
        }
        if (v.Telefon.Length > 0)
        {
            mehr.Add("Tel. " + v.Telefon);
        }
        if (v.Mail.Length > 0)
        {
            mehr.Add(v.Mail);
        }
        // Seller details are joined on one line, in a fixed order, with empty fields skipped.
        Verkaeuferangaben = string.Join(" · ", mehr);
        Hinweise = string.Join("\n", beleg.Hinweise);
        Xml = betrachter.Xml;

        // The second delegate is the condition given to `Befehl`; side by side is offered only for
        // a PDF.
        NebeneinanderBefehl = new Befehl(() => Sicht = ERechnungSicht.Nebeneinander, () => IstPdf);
        AnsichtBefehl = new Befehl(() => Sicht = ERechnungSicht.Daten);
        XmlBefehl = new Befehl(() => Sicht = ERechnungSicht.Xml);
        DetailsBefehl = new Befehl(() => DetailsSichtbar = !DetailsSichtbar);
        // Sends the prepared query text through `OeffneAdresse`, which is replaceable, e.g. for
        // tests.
        RueckfrageBefehl = new Befehl(() => OeffneAdresse(_rueckfrage), () => KannRueckfrage);
        PdfBefehl = new Befehl(() => PdfSpeichernAngefordert?.Invoke());
        SchliessenBefehl = new Befehl(() => SchliessenAngefordert?.Invoke());

        // The check is started last, after every collection and command it touches exists; the
        // task is exposed as `Pruefung` so callers can await it.
        Pruefung = PruefeAsync();
        // Pages are loaded up front only when the initial view needs them; for plain XML this is
        // never true.
        if (_sicht == ERechnungSicht.Nebeneinander)
        {
            LadeSeiten();
        }
    }

    public string Titel { get; }
    public string Dateiname { get; }
    public string QuelleText { get; }
    public string Absender { get; }
    public string Empfaenger { get; }
    public string Lieferanschrift { get; }
    public bool HatLieferanschrift => Lieferanschrift.Length > 0;
    public ObservableCollection<ERechnungWertZeile> Angaben { get; }
    public ObservableCollection<ERechnungPositionZeile> Positionen { get; }
    public ObservableCollection<ERechnungWertZeile> Summen { get; }
    public ObservableCollection<string> Befreiungen { get; }
    public bool HatBefreiungen => Befreiungen.Count > 0;
    public ObservableCollection<ERechnungWertZeile> Zahlung { get; }
    public string Zahlungsbedingung { get; }
    public bool HatZahlung => Zahlung.Count > 0 || Zahlungsbedingung.Length > 0;
    public bool HatZahlungsbedingung => Zahlungsbedingung.Length > 0;
    public string Verkaeuferangaben { get; }
    public bool HatVerkaeuferangaben => Verkaeuferangaben.Length > 0;
    public string Hinweise { get; }
    public bool HatHinweise => Hinweise.Length > 0;
    public string Xml { get; }
    public ERechnungBetrachter Betrachter => _betrachter;
    /// <summary>Eigene Erstellung im Einstellungen-Tester.</summary>
    public bool Eigene { get; }
    /// <summary>
    /// In the settings tester the subtitle tells the user this is how the customer receives the
    /// invoice.
    /// </summary>
    public string Untertitel => Eigene ? "So kommt diese E-Rechnung bei Ihrem Kunden an · " + QuelleText : QuelleText;
    /// <summary>Nur eine PDF hat Seiten; bei reinem XML gibt es sie nicht.</summary>
    public bool IstPdf { get; }
    public string DatenReiterText => IstPdf ? "Nur Daten" : "Rechnung";
    public ERechnungSicht Sicht
    {
        get => _sicht;
        set
        {
            // Side by side without a PDF is coerced to the data view instead of being rejected, so
            // bindings cannot select an impossible view.
            if (value == ERechnungSicht.Nebeneinander && !IstPdf)
            {
                value = ERechnungSicht.Daten;
            }
            // Returns early when `Setze` reports no change, which avoids repeated notifications
            // and a second load attempt.
            if (!Setze(ref _sicht, value))
            {
                return;
            }
            // Calls `Melde` for every property computed from `_sicht`; if a new derived property
            // is added, it has to be listed here too.
            Melde(nameof(XmlSichtbar));
            Melde(nameof(AnsichtSichtbar));
            Melde(nameof(NebeneinanderGewaehlt));
            Melde(nameof(DatenGewaehlt));
            Melde(nameof(PdfSpalteSichtbar));
            Melde(nameof(DatenSpalte));
            Melde(nameof(DatenSpalten));
            // Switching to side by side for the first time triggers the page load; `LadeSeiten`
            // itself ignores later calls.
            if (value == ERechnungSicht.Nebeneinander)
            {
                LadeSeiten();
            }
        }
    }
    public bool XmlSichtbar => _sicht == ERechnungSicht.Xml;
    public bool AnsichtSichtbar => _sicht != ERechnungSicht.Xml;
    public bool NebeneinanderGewaehlt => _sicht == ERechnungSicht.Nebeneinander;
    public bool DatenGewaehlt => _sicht == ERechnungSicht.Daten;
    public bool PdfSpalteSichtbar => _sicht == ERechnungSicht.Nebeneinander;
    /// <summary>Spalte der Daten im geteilten Blatt. Der Wert rückt, damit die Vorschau links und rechts dieselbe Breite hat.</summary>
    public int DatenSpalte => PdfSpalteSichtbar ? 1 : 0;
    /// <summary>
    /// Side by side puts the data in column 1 spanning one column next to the preview; otherwise
    /// the data starts at column 0 and spans both columns.
    /// </summary>
    public int DatenSpalten => PdfSpalteSichtbar ? 1 : 2;
    /// <summary>Leer, oder sagt, warum keine Seiten da sind.</summary>
    public string SeitenHinweis { get => _seitenHinweis; private set { if (Setze(ref _seitenHinweis, value)) { Melde(nameof(HatSeitenHinweis)); } } }
    public bool HatSeitenHinweis => _seitenHinweis.Length > 0;
    /// <summary>Ist erledigt, sobald die Seiten geladen sind.</summary>
    public System.Threading.Tasks.Task SeitenGeladen => _seitenLaden ?? System.Threading.Tasks.Task.CompletedTask;

    private void LadeSeiten()
    {
        // The guard makes loading one-shot: even a failed load keeps `_seitenLaden` set, so it is
        // not retried.
        if (_seitenLaden is not null || !IstPdf)
        {
            return;
        }
        // The placeholder hint is set synchronously before the asynchronous work begins, so the
        // view shows it immediately.
        SeitenHinweis = "Seiten werden geladen …";
        _seitenLaden = LadeSeitenAsync();
    }

    private async System.Threading.Tasks.Task LadeSeitenAsync()
    {
        try
        {
            // The page count and each page image are computed on the thread pool;
            // `ConfigureAwait(true)` returns to the captured context, so `Seiten` and
            // `SeitenHinweis` are changed there.
            var gesamt = await System.Threading.Tasks.Task.Run(() => _betrachter.Seitenzahl).ConfigureAwait(true);
            // Caps rendering; for example, a 35-page PDF shows pages 1 to 20 only.
            var anzahl = System.Math.Min(gesamt, MaxSeiten);
            const int breitePx = 110;
            for (var n = 1; n <= anzahl; n++)
            {
                // Copies the loop variable so each lambda captures its own page number.
                var seite = n;
                var pfad = await System.Threading.Tasks.Task.Run(() => _betrachter.Seitenbild(seite, breitePx)).ConfigureAwait(true);
                // Pages without an image path are skipped silently; only a result with no images
                // at all produces the hint.
                if (pfad is not null)
                {
                    Seiten.Add(new Bitmap(pfad));
                }
            }
            SeitenHinweis = Seiten.Count > 0 ? string.Empty : "Für diese PDF lässt sich kein Seitenbild zeigen.";
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.InvalidOperationException or System.ArgumentException)
        {
            Protokoll.Warnung("E-Rechnung prüfen: Seitenbild nicht möglich: " + ex.Message);
            SeitenHinweis = "Für diese PDF lässt sich kein Seitenbild zeigen.";
        }
    }

    public bool HatBefunde => Befunde.Count > 0;
    public bool HatAbgleich => Abgleich.Count > 0;
    public ERechnungStufe Stufe
    {
        get => _stufe;
        private set
        {
            if (!Setze(ref _stufe, value))
            {
                return;
            }
            // All visuals derived from the level are refreshed together whenever it actually
            // changes.
            Melde(nameof(ErgebnisZeichen));
            Melde(nameof(ErgebnisFarbe));
            Melde(nameof(ErgebnisGrund));
            Melde(nameof(ErgebnisRand));
            Melde(nameof(IstGueltig));
        }
    }

    /// <summary>
    /// Yellow still counts as valid; only green and yellow qualify.
    /// </summary>
    public bool IstGueltig => _stufe is ERechnungStufe.Gruen or ERechnungStufe.Gelb;
    public string ErgebnisTitel { get => _ergebnisTitel; private set => Setze(ref _ergebnisTitel, value); }
    public string ErgebnisText { get => _ergebnisText; private set => Setze(ref _ergebnisText, value); }
    public string ErgebnisZeichen => _stufe switch
    {
        ERechnungStufe.Gruen => "✓",
        ERechnungStufe.Gelb => "!",
        ERechnungStufe.Rot => "✕",
        _ => "…",
    };
    // Die Stufe steckt im Zeichen, im Titel und im Rand; die Farbe ist zur Betonung dabei —
    // auf einem bunten Bildschirm leicht zu übersehen, auf einem schwarz-weißen gar nicht.
    private string Grundfarbe => StufenFarbe(_stufe).TrimStart('#');
    /// <summary>
    /// Public so other views can use the same level colours; any level other than the three
    /// results, such as the running state, is grey.
    /// </summary>
    public static string StufenFarbe(ERechnungStufe stufe) => stufe switch
    {
        ERechnungStufe.Gruen => "#2E9E44",
        ERechnungStufe.Gelb => "#D99A00",
        ERechnungStufe.Rot => "#D93025",
        _ => "#8A9099",
    };
    public IBrush ErgebnisFarbe => Brush.Parse("#" + Grundfarbe);
    /// <summary>
    /// Prefixing two hex digits gives an `#AARRGGBB` colour; for example, green becomes
    /// "#222E9E44", the same hue at low opacity for the background, and "#77…" gives a stronger
    /// border.
    /// </summary>
    public IBrush ErgebnisGrund => Brush.Parse("#22" + Grundfarbe);
    public IBrush ErgebnisRand => Brush.Parse("#77" + Grundfarbe);
    public bool DetailsSichtbar { get => _detailsSichtbar; private set => Setze(ref _detailsSichtbar, value); }
    /// <summary>
    /// A query is never offered for the user's own invoice, only for received ones that produced
    /// query text.
    /// </summary>
    public bool KannRueckfrage => !Eigene && _rueckfrage.Length > 0;
    public bool PruefungFertig { get => _pruefungFertig; private set { if (Setze(ref _pruefungFertig, value)) { Melde(nameof(PruefungHatBefunde)); } } }
    public bool PruefungHatBefunde => _pruefungFertig && Befunde.Count > 0;
    /// <summary>Wird nach jeder Prüfung ausgelöst, auch nach einer fehlgeschlagenen.</summary>
    public event Action<ERechnungAnsichtViewModel>? Geprueft;
    public System.Threading.Tasks.Task Pruefung { get; }
    /// <summary>Erfolg oder Meldung unter dem Dialog; leer heißt: es gibt nichts zu melden.</summary>
    public string Meldung { get => _meldung; private set => Setze(ref _meldung, value); }
    public bool MeldungIstFehler { get => _meldungIstFehler; private set => Setze(ref _meldungIstFehler, value); }

    public Befehl NebeneinanderBefehl { get; }
    public Befehl AnsichtBefehl { get; }
    public Befehl XmlBefehl { get; }
    public Befehl DetailsBefehl { get; }
    public Befehl RueckfrageBefehl { get; }
    public Befehl PdfBefehl { get; }
    public Befehl SchliessenBefehl { get; }

    public event Action? PdfSpeichernAngefordert;
    public event Action? SchliessenAngefordert;
    public string PdfDateiname => _betrachter.PdfDateiname;

    private async System.Threading.Tasks.Task PruefeAsync()
    {
        try
        {
            // Check and comparison run together on the thread pool; the awaited continuation
            // returns to the captured context before the bound collections are filled.
            var (bericht, abgleich) = await System.Threading.Tasks.Task.Run(
                () => (_betrachter.Pruefe(), _betrachter.Abgleich())).ConfigureAwait(true);
            var nr = 0;
            // Findings are sorted by severity (`OrderBy` is stable, so order within a level is
            // kept) and numbered "1.", "2.", … in that order; only fatal findings are labelled as
            // errors.
            foreach (var befund in bericht.Befunde.OrderBy(x => x.Schwere))
            {
                Befunde.Add(new ERechnungBefundZeile(
                    befund.Regel,
                    befund.Schwere == BefundSchwere.Fatal ? "Fehler" : "Hinweis",
                    ERechnungPruefung.Klartext(befund),
                    befund.Ort,
                    befund.Schwere == BefundSchwere.Fatal)
                { Nr = $"{++nr}." });
            }
            Melde(nameof(HatBefunde));

            foreach (var zeile in abgleich)
            {
                // Matching values are green, differing values red and flagged; every other
                // comparison state gets a question mark in amber.
                Abgleich.Add(zeile.Stand switch
                {
                    AbgleichStand.Gleich => new ERechnungAbgleichZeile("✓", "#2E9E44", zeile.Text, false),
                    AbgleichStand.Abweichend => new ERechnungAbgleichZeile("!", "#D93025", zeile.Text, true),
                    _ => new ERechnungAbgleichZeile("?", "#B26B00", zeile.Text, false),
                });
            }
            Melde(nameof(HatAbgleich));

            // The level is set after the titles, and the titles after the collections, so the
            // result panel changes only once all details are in place.
            var stufe = ERechnungPruefung.Stufe(bericht, abgleich);
            ErgebnisTitel = ERechnungPruefung.Ueberschrift(stufe, bericht, abgleich, Eigene);
            ErgebnisText = ERechnungPruefung.Erklaerung(
                stufe, bericht, abgleich, Eigene,
                ERechnungValidator.RegelwerkText([_betrachter.Format], kurz: true));
            Stufe = stufe;
            // Set only on success; if the check throws, it stays empty.
            Kurzergebnis = ERechnungPruefung.Kurz(bericht);

            // The query mail is prepared only when there is something to query: at least one fatal
            // finding or one differing value.
            if (bericht.Fatale.Count > 0 || abgleich.Any(a => a.Stand == AbgleichStand.Abweichend))
            {
                _rueckfrage = ERechnungPruefung.RueckfrageMail(_betrachter.Beleg, bericht, abgleich);
                Melde(nameof(KannRueckfrage));
                // Lets `RueckfrageBefehl` re-evaluate its condition now that `_rueckfrage` has
                // text.
                RueckfrageBefehl.MeldeAenderung();
            }
        }
        catch (Exception ex)
        {
            Protokoll.Fehler("E-Rechnung prüfen: Prüfung fehlgeschlagen: " + ex);
            ErgebnisTitel = "Die Prüfung ist nicht möglich";
            ErgebnisText = ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so listeners of `Geprueft` and bindings on
            // `PruefungFertig` are always informed exactly once.
            PruefungFertig = true;
            Geprueft?.Invoke(this);
        }
    }

    /// <summary>Die PDF unverändert in eine eigene Datei — die XML steht unverändert drin.</summary>
    public void SpeichereUnter(string pfad)
    {
        try
        {
            // Writes the bytes from `AlsPdf` to the chosen path, replacing any existing file
            // there.
            File.WriteAllBytes(pfad, _betrachter.AlsPdf());
            // The error flag is set before the message, so a view that reacts to the message
            // already sees the correct flag.
            MeldungIstFehler = false;
            Meldung = "Gespeichert: " + pfad;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MeldungIstFehler = true;
            Meldung = "Die PDF konnte nicht gespeichert werden: " + ex.Message;
        }
    }
}
