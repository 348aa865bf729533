/*
 * Keeps a company's customer file for the view. Customers are loaded through KundenDienst into a
 * full list, and that list is narrowed by search text and an optional name filter into the bound
 * Kunden collection. A selected customer is copied into the form fields for editing. Unsaved edits
 * are detected by comparing a joined snapshot of all form fields with the snapshot taken on load,
 * and the AenderungsLeiste asks before another customer or a new one replaces them. Saving builds
 * a fresh Kunde from the fields and writes it either at the edited index or as a new entry.
 * Commands stay disabled until FirmaGewechselt has supplied a company; two per-company options are
 * written straight to its Stammdaten file.
 */
using ElreTro.Betrieb;
using ElreTro.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Kartei der Kunden einer Firma: zum Suchen, Neuanlegen und Bearbeiten. Wird
/// direkt eingetragen; ein Import per CSV steht daneben für einen größeren Bestand.
/// </summary>
public sealed class KundenViewModel : PruefendesViewModel, IFirmenSeite
{
    private readonly KundenDienst _dienst;
    /// <summary>
    /// Null until FirmaGewechselt runs; every load, save, import and remove returns early while it
    /// is null.
    /// </summary>
    private ProfilDatei? _firma;
    /// <summary>
    /// Null means no name filter; otherwise only entries matching one of these names through
    /// KundenStamm.PasstName are shown.
    /// </summary>
    private List<string>? _nurNamen;
    /// <summary>
    /// Position of the edited customer in the list last returned by _dienst.Lade, or null for a new
    /// customer or no open form; Speichern and Entfernen pass it to the service, so it must stem
    /// from the current load.
    /// </summary>
    private int? _bearbeiteterIndex;
    /// <summary>
    /// True only inside AuswahlZuruecksetzen: the Auswahl getter then returns null and the setter
    /// ignores writes.
    /// </summary>
    private bool _setztZurueck;

    public KundenViewModel(KundenDienst dienst)
    {
        _dienst = dienst;
        // The first option is the Standard category, the same fallback Uebernehme uses.
        _steuer = SteuerOptionen[0];

        NeuBefehl = new Befehl(Neu, () => _firma is not null);
        SpeichernBefehl = new Befehl(Speichern, () => _firma is not null && FormularSichtbar);
        EntfernenBefehl = new Befehl(() => EntfernenFragen = true, () => _bearbeiteterIndex is not null);
        EntfernenBestaetigenBefehl = new Befehl(Entfernen);
        EntfernenAbbrechenBefehl = new Befehl(() => EntfernenFragen = false);
        // The bar receives save and discard callbacks; Speichern is synchronous, so it is wrapped
        // to return a completed task.
        Leiste = new AenderungsLeiste(() => { Speichern(); return Task.CompletedTask; }, Verwerfen);
        // Any property change reruns the comparison; HatAenderungen itself is excluded because
        // setting it raises PropertyChanged again.
        PropertyChanged += (_, e) => { if (e.PropertyName != nameof(HatAenderungen)) PruefeAenderungen(); };
    }

    // ───── ungespeicherter Stand: fragen statt verlieren ─────

    public AenderungsLeiste Leiste { get; }

    private bool _hatAenderungen;
    public bool HatAenderungen
    {
        get => _hatAenderungen;
        private set
        {
            // The bar is updated only when the flag really flips.
            if (Setze(ref _hatAenderungen, value)) Leiste.HatAenderungen = value;
        }
    }

    /// <summary>
    /// Customer last copied into the form; Verwerfen restores its values.
    /// </summary>
    private Kunde? _original;

    /// <summary>
    /// Fields are joined with the unit separator so neighbours cannot merge into the same text
    /// ("ab"+"c" and "a"+"bc" differ), and trimmed so added blanks alone do not count as a change.
    /// </summary>
    private string Momentaufnahme() => string.Join("\u001F",
        new[] { Name, WeitereNamen, Kundennummer, Lieferantennummer, Email, LeitwegId, Land, UStIdNr,
            Strasse, Plz, Ort, MandatsReferenz, MandatsDatum, Iban }.Select(t => (t ?? string.Empty).Trim())) + "\u001F"
        + Firmenlastschrift + "\u001F" + OhneBezahlCode + "\u001F" + Steuer?.Wert;

    /// <summary>
    /// Snapshot taken at the end of Uebernehme; any difference from it means unsaved input.
    /// </summary>
    private string _gespeichert = string.Empty;
    /// <summary>
    /// Set while Uebernehme fills fields one by one, so the half-filled form is never compared.
    /// </summary>
    private bool _laedt;

    private void PruefeAenderungen()
    {
        if (_laedt) return;
        // Without a visible form or a company there is never anything unsaved.
        HatAenderungen = FormularSichtbar && _firma is not null && Momentaufnahme() != _gespeichert;
    }

    private void Verwerfen()
    {
        // Ein neuer Kunde entsteht erst beim Speichern; geöffnet wird er trotzdem leer.
        if (_bearbeiteterIndex is null || _original is null)
        {
            FormularSichtbar = false;
            Meldung = string.Empty;
            HatAenderungen = false;
            return;
        }

        // Reloading the original at the same index also retakes the snapshot and clears
        // HatAenderungen.
        Uebernehme(_original, _bearbeiteterIndex);
    }

    /// <summary>
    /// Handed to Leiste.Darf as the action to repeat; it looks the entry up again by Index because
    /// Kunden may have been rebuilt meanwhile.
    /// </summary>
    private void WaehleNachFrage(KundenEintrag eintrag) => Auswahl = eintrag;

    private void AuswahlZuruecksetzen()
    {
        // Posted so it runs after the current binding update; raising Auswahl once with the getter
        // yielding null and once with the stored value makes the list drop and re-show the
        // previous row, undoing the user's click in the view.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _setztZurueck = true;
            Melde(nameof(Auswahl));
            _setztZurueck = false;
            Melde(nameof(Auswahl));
        });
    }

    public Befehl NeuBefehl { get; }
    public Befehl SpeichernBefehl { get; }
    public Befehl EntfernenBefehl { get; }
    public Befehl EntfernenBestaetigenBefehl { get; }
    public Befehl EntfernenAbbrechenBefehl { get; }

    private bool _entfernenFragen;
    public bool EntfernenFragen
    {
        get => _entfernenFragen;
        // The question text contains the name, so it is refreshed together with the flag.
        private set { if (Setze(ref _entfernenFragen, value)) Melde(nameof(EntfernenFrage)); }
    }

    /// <summary>Die Frage, die vor dem Entfernen angezeigt wird.</summary>
    public string EntfernenFrage => $"„{Name}“ mit allen Angaben (Bankeinzug, Leitweg-ID, Steuer) entfernen? "
        + "Beim nächsten Beleg fragt das Programm die Angaben erneut ab.";

    /// <summary>Die vollständige Kartei. „Nur“ zeigt daraus einen Ausschnitt: Nach
    /// einem Nachbeleg interessieren nur die Kunden, die er nennt — aufgeschlüsselt
    /// nach dem Grund, weil nicht jeder auffindbar war.</summary>
    private List<KundenEintrag> _alle = new();
    private string _suche = string.Empty;
    private string _nurGrund = string.Empty;

    public bool IstGefiltert => _nurNamen is not null;

    /// <summary>Der Grund des Filters und die genannten Namen, die noch nicht
    /// unter Kunden angelegt sind.</summary>
    public string FilterText
    {
        get
        {
            if (_nurNamen is null) return string.Empty;

            // Checked against the full list _alle, not the filtered view, so a name counts as
            // missing only if no customer at all matches it.
            var fehlend = _nurNamen.Where(n => !_alle.Any(e => PasstZu(e, n))).ToList();
            return "Aus den Hinweisen: " + _nurGrund
                + (fehlend.Count > 0
                    ? "\nNoch nicht unter Kunden angelegt (mit „+ Kunde anlegen“): " + string.Join(", ", fehlend)
                    : string.Empty);
        }
    }

    /// <summary>
    /// Clears only the name filter; the search text stays in effect.
    /// </summary>
    public Befehl AlleZeigenBefehl => new(() =>
    {
        _nurNamen = null;
        MeldeFilter();
        Filtere();
    });

    private void MeldeFilter()
    {
        Melde(nameof(IstGefiltert));
        Melde(nameof(FilterText));
    }

    private static bool PasstZu(KundenEintrag eintrag, string name)
        => KundenStamm.PasstName(eintrag.Kunde, name);

    public ObservableCollection<KundenEintrag> Kunden { get; } = new();

    /// <summary>
    /// Four categories in this order; index 0 (Standard) is the fallback wherever no match is
    /// found.
    /// </summary>
    public IReadOnlyList<Auswahl<Steuerkategorie>> SteuerOptionen { get; } =
        new[]
        {
            Steuerkategorie.Standard,
            Steuerkategorie.ReverseCharge,
            Steuerkategorie.Nullsatz,
            Steuerkategorie.Kleinunternehmer,
        }.Select(k => new Auswahl<Steuerkategorie>(k, SteuerkategorieText.Anzeige(k))).ToList();

    private KundenEintrag? _auswahl;
    /// <summary>Der ausgewählte Kunde. Bearbeiten fragt vorher, ob an diesem etwas anderes noch ungespeichert steht.</summary>
    public KundenEintrag? Auswahl
    {
        get => _setztZurueck ? null : _auswahl;
        set
        {
            // Reselecting the same entry or writing during the reset does nothing.
            if (_setztZurueck || value == _auswahl) return;
            // When the bar refuses, the view's selection is rolled back; WaehleNachFrage is kept
            // as the action to run once the user decides.
            if (value is not null && !Leiste.Darf($"„{value.Name}“ öffnen", () => WaehleNachFrage(Kunden.FirstOrDefault(k => k.Index == value.Index))))
            { AuswahlZuruecksetzen(); return; }
            // Setting null only stores it; the open form stays as it is.
            if (Setze(ref _auswahl, value) && value is not null) Bearbeite(value);
        }
    }

    public string Suche
    {
        get => _suche;
        set { if (Setze(ref _suche, value)) Filtere(); }
    }

    private bool _formularSichtbar;
    public bool FormularSichtbar
    {
        get => _formularSichtbar;
        // SpeichernBefehl depends on the form being visible, so its enabled state is re-queried.
        private set { if (Setze(ref _formularSichtbar, value)) SpeichernBefehl.MeldeAenderung(); }
    }

    public string FormularTitel => _bearbeiteterIndex is null ? "Neuer Kunde" : "Kunde bearbeiten";

    private string _meldung = string.Empty;
    public string Meldung
    {
        get => _meldung;
        private set => Setze(ref _meldung, value);
    }

    public void ImportiereCsv(string datei)
    {
        if (_firma is null) return;
        try
        {
            var ergebnis = _dienst.ImportiereCsv(_firma.Name, datei);
            Meldung = $"Import: {ergebnis.Text}";
            // Flagged as an error only if nothing was added or updated and problems exist: 0 new,
            // 0 updated, 2 problems is an error; 1 new with 2 problems is not.
            MeldungIstFehler = ergebnis.Neu + ergebnis.Aktualisiert == 0 && ergebnis.Probleme.Count > 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Meldung = $"Import fehlgeschlagen: {ex.Message}";
            MeldungIstFehler = true;
        }
        // Reloads after either outcome so partly imported rows appear.
        Lade();
    }

    private bool _meldungIstFehler;
    public bool MeldungIstFehler
    {
        get => _meldungIstFehler;
        private set => Setze(ref _meldungIstFehler, value);
    }

    private string _name = string.Empty;
    private string _weitereNamen = string.Empty;
    private string _kundennummer = string.Empty;
    private string _email = string.Empty;
    private string _lieferantennummer = string.Empty;
    private string _leitwegId = string.Empty;
    private string _land = string.Empty;
    private string _uStIdNr = string.Empty;
    private string _strasse = string.Empty;
    private string _plz = string.Empty;
    private string _ort = string.Empty;
    private string _mandatsReferenz = string.Empty;
    private string _mandatsDatum = string.Empty;
    private string _iban = string.Empty;
    private bool _firmenlastschrift;
    private bool _ohneBezahlCode;
    private Auswahl<Steuerkategorie> _steuer;

    public string Name { get => _name; set => Setze(ref _name, value); }
    public string WeitereNamen { get => _weitereNamen; set => Setze(ref _weitereNamen, value); }
    public string Kundennummer { get => _kundennummer; set => Setze(ref _kundennummer, value); }
    public string Lieferantennummer { get => _lieferantennummer; set => Setze(ref _lieferantennummer, value); }
    /// <summary>
    /// Format checks run only when the value actually changed, under the key given as the first
    /// argument.
    /// </summary>
    public string Email { get => _email; set { if (Setze(ref _email, value)) PruefeFormat("KundenEmail", value, nameof(Email)); } }
    public string LeitwegId { get => _leitwegId; set { if (Setze(ref _leitwegId, value)) PruefeFormat("LeitwegId", value, nameof(LeitwegId)); } }
    public string Land { get => _land; set { if (Setze(ref _land, value)) PruefeFormat("KundenLand", value, nameof(Land)); } }
    public string UStIdNr { get => _uStIdNr; set { if (Setze(ref _uStIdNr, value)) PruefeFormat("KundenUStIdNr", value, nameof(UStIdNr)); } }
    public string Strasse { get => _strasse; set => Setze(ref _strasse, value); }
    public string Plz { get => _plz; set => Setze(ref _plz, value); }
    public string Ort { get => _ort; set => Setze(ref _ort, value); }
    public string MandatsReferenz { get => _mandatsReferenz; set { if (Setze(ref _mandatsReferenz, value)) PruefeFormat("MandatsReferenz", value, nameof(MandatsReferenz)); } }
    public string MandatsDatum { get => _mandatsDatum; set { if (Setze(ref _mandatsDatum, value)) PruefeFormat("MandatsDatum", value, nameof(MandatsDatum)); } }
    public string Iban { get => _iban; set { if (Setze(ref _iban, value)) PruefeFormat("Iban", value, nameof(Iban)); } }
    public bool Firmenlastschrift { get => _firmenlastschrift; set => Setze(ref _firmenlastschrift, value); }
    public bool OhneBezahlCode { get => _ohneBezahlCode; set => Setze(ref _ohneBezahlCode, value); }
    public Auswahl<Steuerkategorie> Steuer { get => _steuer; set => Setze(ref _steuer, value); }

    public void FirmaGewechselt(ProfilDatei firma)
    {
        _firma = firma;
        // Cleared before Lade so the new company's list is not filtered by the old names.
        _nurNamen = null;          // die gefilterte Sicht gehört zur bisherigen Firma
        MeldeFilter();
        FormularSichtbar = false;
        _bearbeiteterIndex = null;
        EntfernenFragen = false;   // die Frage gehört zur alten Firma
        Meldung = string.Empty;
        Lade();
        // Runs after _firma is set, since LadeStammdaten reads the new company's file.
        LadeOptionen();
        NeuBefehl.MeldeAenderung();
        EntfernenBefehl.MeldeAenderung();
    }

    private readonly StammdatenDienst _stammdaten = new();

    private bool _mandatsreferenzIstKundennummer;
    /// <summary>Für den Bankeinzug: die Kundennummer gilt als Mandatsreferenz, wenn
    /// bei einem Kunden keine eigene eingetragen ist. Steht eine eigene da, gilt sie.</summary>
    public bool MandatsreferenzIstKundennummer
    {
        get => _mandatsreferenzIstKundennummer;
        // Writes immediately, except while LadeOptionen is filling the values.
        set { if (Setze(ref _mandatsreferenzIstKundennummer, value)) SpeichereOptionen(); }
    }

    private bool _kundenAutomatischAnlegen;
    public bool KundenAutomatischAnlegen
    {
        get => _kundenAutomatischAnlegen;
        set { if (Setze(ref _kundenAutomatischAnlegen, value)) SpeichereOptionen(); }
    }

    public bool HatFirma => _firma is not null;
    /// <summary>
    /// Guards SpeichereOptionen so reading the options does not write them back.
    /// </summary>
    private bool _optionenLaden;

    private void LadeOptionen()
    {
        _optionenLaden = true;
        var stammdaten = LadeStammdaten();
        // The fallbacks apply only when there is no company, because LadeStammdaten otherwise
        // always returns an object.
        MandatsreferenzIstKundennummer = stammdaten?.MandatsreferenzIstKundennummer ?? false;
        KundenAutomatischAnlegen = stammdaten?.KundenAutomatischAnlegen ?? true;
        _optionenLaden = false;
        Melde(nameof(HatFirma));
    }

    /// <summary>Die Einstellungen der Firma. Gibt es noch keine Datei, stehen die
    /// Voreinstellungen darin — das Anlegen ist anwählbar, ohne dass erst ein
    /// Eingangsbeleg gelesen werden muss.</summary>
    private Stammdaten? LadeStammdaten()
    {
        if (_firma is null) return null;
        var datei = _dienst.Umgebung.StammdatenDateiFuer(_firma.Name);
        return File.Exists(datei)
            ? StammdatenDienst.Lade(datei)
            : new Stammdaten { KundenAutomatischAnlegen = true, FaelligkeitAbfragen = true, LeistungsdatumAbfragen = true };
    }

    /// <summary>Schreibt die Einstellungen sofort.</summary>
    private void SpeichereOptionen()
    {
        // Skipped while loading, and skipped without a company because there is no file to write.
        if (_optionenLaden || _firma is null) return;
        // The file is read again and only the two options are replaced, so its other settings are
        // written back unchanged.
        var stammdaten = LadeStammdaten()!;
        stammdaten.MandatsreferenzIstKundennummer = MandatsreferenzIstKundennummer;
        stammdaten.KundenAutomatischAnlegen = KundenAutomatischAnlegen;
        StammdatenDienst.Speichere(_dienst.Umgebung.StammdatenDateiFuer(_firma.Name), stammdaten);
    }

    /// <summary>
    /// Lädt neu, ohne laufende Eingaben zu stören.
    /// </summary>
    public void Aktualisiere() { if (!FormularSichtbar) Lade(); }

    private void Lade()
    {
        // The position i in the service's list becomes the entry's Index, the identity used for
        // editing, saving and removing.
        _alle = _firma is null
            ? new List<KundenEintrag>()
            : _dienst.Lade(_firma.Name).Select((k, i) => new KundenEintrag(i, k)).ToList();
        Filtere();
    }

    public void ZeigeNur(IReadOnlyList<string> namen, string grund)
    {
        _nurNamen = namen.ToList();
        _nurGrund = grund;
        // The field is cleared directly so Filtere runs only once, inside Lade; the notification
        // then updates the search box.
        _suche = string.Empty;
        Melde(nameof(Suche));
        Lade();
        MeldeFilter();              // gezeigt wird die gefilterte Sicht
        // Goes through the Auswahl setter, so the bar may still ask before the first matching
        // customer opens.
        if (Kunden.Count > 0) Auswahl = Kunden[0];
    }

    private void Filtere()
    {
        Kunden.Clear();
        var suche = _suche.Trim();
        // Sorted by name ignoring case; the name filter applies first, then the search, which
        // matches name or customer number, so "10" finds a customer number "K-1002".
        foreach (var e in _alle.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Ohne Filter erscheint alles.
            if (_nurNamen is not null && !_nurNamen.Any(n => PasstZu(e, n))) continue;
            if (suche.Length > 0 && !e.Name.Contains(suche, StringComparison.OrdinalIgnoreCase)
                && !e.Kunde.Kundennummer.Contains(suche, StringComparison.OrdinalIgnoreCase)) continue;
            Kunden.Add(e);
        }
    }

    private void Neu()
    {
        // If the bar asks first, it gets Neu itself as the action to repeat after the decision.
        if (!Leiste.Darf("einen neuen Kunden anlegen", Neu)) return;

        // Cleared through the field, because the setter would ask again or open an entry.
        _auswahl = null;
        Melde(nameof(Auswahl));
        Uebernehme(new Kunde(), null);
    }

    private void Bearbeite(KundenEintrag eintrag) => Uebernehme(eintrag.Kunde, eintrag.Index);

    private void Uebernehme(Kunde kunde, int? index)
    {
        _laedt = true;
        _original = kunde;
        _bearbeiteterIndex = index;
        EntfernenFragen = false;        // die Frage gehörte zur bisher gewählten Zeile
        Name = kunde.Name;
        WeitereNamen = string.Join(", ", kunde.Aliase);
        Kundennummer = kunde.Kundennummer;
        Lieferantennummer = kunde.Lieferantennummer;
        Email = kunde.Email;
        LeitwegId = kunde.LeitwegId;
        Land = kunde.Land;
        UStIdNr = kunde.UStIdNr;
        Strasse = kunde.Strasse;
        Plz = kunde.Plz;
        Ort = kunde.Ort;
        MandatsReferenz = kunde.MandatsReferenz;
        // Written as two-digit day and month; Speichern's pattern "d.M.yyyy" reads that form as
        // well as one-digit day and month.
        MandatsDatum = kunde.MandatsDatum is { } d ? d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : string.Empty;
        Iban = kunde.Iban;
        Firmenlastschrift = kunde.Lastschriftart == Lastschriftart.Firmen;
        OhneBezahlCode = kunde.OhneBezahlCode;
        // An unknown category falls back to the first option.
        Steuer = SteuerOptionen.FirstOrDefault(o => o.Wert == kunde.Steuerkategorie) ?? SteuerOptionen[0];
        Meldung = string.Empty;
        FormularSichtbar = true;
        Melde(nameof(FormularTitel));
        EntfernenBefehl.MeldeAenderung();
        _laedt = false;
        // Taken after _laedt is reset and all fields are filled, so it matches exactly what the
        // form shows.
        _gespeichert = Momentaufnahme();
        HatAenderungen = false;
    }

    private void Speichern()
    {
        if (_firma is null) return;

        var fehler = new List<string>();
        DateTime? datum = null;
        // An empty date is allowed and saved as null; only text that does not parse adds an error.
        if (!string.IsNullOrWhiteSpace(MandatsDatum))
        {
            if (DateTime.TryParseExact(MandatsDatum.Trim(), "d.M.yyyy", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d)) datum = d;
            else fehler.Add("Das Mandatsdatum bitte als TT.MM.JJJJ eingeben.");
        }

        var kunde = new Kunde
        {
            Name = Name,
            Aliase = WeitereNamen.Split(',').ToList(),
            Kundennummer = Kundennummer,
            Lieferantennummer = Lieferantennummer.Trim(),
            Email = Email,
            LeitwegId = LeitwegId,
            Land = Land.Trim().ToUpperInvariant(),
            UStIdNr = UStIdNrValidator.Normalisiere(UStIdNr),
            Strasse = Strasse.Trim(),
            Plz = Plz.Trim(),
            Ort = Ort.Trim(),
            MandatsReferenz = MandatsReferenz,
            MandatsDatum = datum,
            Iban = Iban,
            Lastschriftart = Firmenlastschrift ? Lastschriftart.Firmen : Lastschriftart.Basis,
            Steuerkategorie = Steuer.Wert,
            OhneBezahlCode = OhneBezahlCode,
        };

        // Scheitert das Schreiben, bleiben die bisherigen Angaben stehen statt still verloren zu gehen.
        if (fehler.Count == 0 && _dienst.Speichere(_firma.Name, kunde, _bearbeiteterIndex, fehler))
        {
            // Nach dem Bearbeiten die bearbeitete Zeile anzeigen, nach dem Anlegen den
            // zuletzt angefügten Kunden.
            var index = _bearbeiteterIndex ?? _dienst.Lade(_firma.Name).Count - 1;
            Lade();
            // Set through the field so the setter neither asks nor reopens; if the search or
            // filter hides the row, the entry is taken from _alle and the form is still refreshed
            // and its snapshot retaken.
            _auswahl = Kunden.FirstOrDefault(k => k.Index == index);
            Melde(nameof(Auswahl));
            if ((_auswahl ?? _alle.FirstOrDefault(k => k.Index == index)) is { } eintrag) Uebernehme(eintrag.Kunde, eintrag.Index);
            Meldung = "Gespeichert.";
            MeldungIstFehler = false;
        }
        else
        {
            // On failure the form keeps all input so nothing typed is lost.
            Meldung = string.Join(Environment.NewLine, fehler);
            MeldungIstFehler = true;
        }
    }

    private void Entfernen()
    {
        EntfernenFragen = false;
        // Does nothing when no stored customer is open.
        if (_firma is null || _bearbeiteterIndex is not { } index) return;
        _dienst.Entferne(_firma.Name, index);
        // The indices behind the removed entry shift, so the edit state is cleared and the list
        // reloaded from the service.
        _bearbeiteterIndex = null;
        FormularSichtbar = false;
        _auswahl = null;
        Melde(nameof(Auswahl));
        Lade();
        EntfernenBefehl.MeldeAenderung();
    }
}
