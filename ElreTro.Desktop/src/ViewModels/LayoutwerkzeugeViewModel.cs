using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Die Mittel, mit denen ein Beleg zum Vorlagenlayout passend gemacht wird: Steuer für den ganzen
/// Beleg, die manuell bestimmte Spalte mit den Steuerkennzeichen, nachgetragene Zeilen, Preis- und
/// Zahlformat und die Zeilen im Summenbereich – dazu „Fürs Layout merken" als einziger Schritt,
/// der Vormerkungen festschreibt.
/// </summary>
public sealed class LayoutwerkzeugeViewModel : ViewModelBasis
{
    private const string Orange = "#EA580C";

    private readonly ILayoutwerkzeugQuelle _quelle;
    private readonly IPruefKoordinator _koordinator;

    internal LayoutwerkzeugeViewModel(ILayoutwerkzeugQuelle quelle, IPruefKoordinator koordinator)
    {
        _quelle = quelle;
        _koordinator = koordinator;
    }

    /// <summary>
    /// Die Layoutwerkzeuge stehen nur mit einer Vorlage und außerhalb des Layoutmodus bereit.
    /// </summary>
    internal bool MitLayout => _koordinator.Ansicht.Vorlage.Length > 0 && !_koordinator.IstLayoutModus;

    // ---------------------------------------------------------------- Steuer für den ganzen Beleg

    /// <summary>
    /// Wahlpunkte der Nachfrage für den ganzen Beleg (<see cref="SteuerBelegOffen"/>).
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> SteuerBelegArten { get; } =
        [.. BelegSteuerarten.Select(k => k == Steuerkategorie.Standard ? "alle Positionen mit Satz …"
            : SteuerkategorieText.Anzeige(k))];

    private string _steuerBelegSatz = string.Empty;

    private string _steuerBelegGrund = string.Empty;

    /// <summary>
    /// Die Tabelle Kennzeichen → Steuersatz der Karte „Steuerkennzeichen“.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<KennzeichenZeile> Kennzeichen { get; } = [];

    private System.Collections.Generic.IReadOnlyList<FehlendeZeile> _fehlende = [];

    /// <summary>
    /// Wahlpunkte der Nachfrage am Feld „Steuerart“, in der Reihenfolge von <see cref="NachfrageSteuerarten"/>.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> SteuerartWahlArten { get; } =
        [.. NachfrageSteuerarten.Select(SteuerkategorieText.Anzeige)];

    /// <summary>
    /// Wahlpunkte der Nachfrage am Feld „Zahlungsart“, in der Reihenfolge von <see cref="WaehlbareZahlungsarten"/>.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> ZahlungWahlArten { get; } =
    [
        "Bereits bezahlt (nichts mehr offen)",
        "Noch offen – Überweisung",
        "Noch offen – Lastschrift"
    ];

    private string _zuAbschlagSatz = string.Empty;

    private bool _steuerBelegOffen;

    private int _steuerBelegArt;

    /// <summary>
    /// Ob die Nachfrage „Steuer für den ganzen Beleg“ offen ist; beim Öffnen wird der häufigste Steuersatz
    /// bzw. 19 vorbelegt.
    /// </summary>
    public bool SteuerBelegOffen
    {
        get => _steuerBelegOffen;
        set
        {
            if (Setze(ref _steuerBelegOffen, value) && value)
            {
                SteuerBelegSatz = _koordinator.HaeufigsterSatz?.ToString("0.##", De) ?? "19";
                SteuerBelegGrund = string.Empty;
            }
        }
    }

    /// <summary>Auswahl der Nachfrage: Index in <see cref="SteuerBelegArten"/>.</summary>
    public int SteuerBelegArt
    {
        get => _steuerBelegArt;
        set
        {
            if (Setze(ref _steuerBelegArt, Math.Clamp(value, 0, BelegSteuerarten.Length - 1)))
            {
                Melde(nameof(SteuerBelegMitSatz));
                Melde(nameof(SteuerBelegMitGrund));
                Melde(nameof(SteuerBelegGrundVorschlag));
            }
        }
    }

    /// <summary>Nur „alle Positionen mit Satz" braucht einen Steuersatz.</summary>
    public bool SteuerBelegMitSatz => BelegSteuerarten[_steuerBelegArt] == Steuerkategorie.Standard;

    /// <summary>Ob die gewählte Steuerart einen Befreiungsgrund trägt.</summary>
    public bool SteuerBelegMitGrund => SteuerkategorieText.MitBefreiungsgrund(BelegSteuerarten[_steuerBelegArt]);

    public string SteuerBelegSatz
    {
        get => _steuerBelegSatz;
        set => Setze(ref _steuerBelegSatz, value);
    }

    public string SteuerBelegGrund
    {
        get => _steuerBelegGrund;
        set => Setze(ref _steuerBelegGrund, value);
    }

    /// <summary>Der übliche Befreiungsgrund der gewählten Steuerart.</summary>
    public string SteuerBelegGrundVorschlag => SteuerkategorieText.Befreiungsgrund(BelegSteuerarten[_steuerBelegArt]);

    /// <summary>
    /// Die Steuer für den ganzen Beleg aus den Änderungen des Belegs; leer, wenn keine gesetzt ist.
    /// </summary>
    public string SteuerBelegText =>
        _koordinator.Ansicht.Aenderungen.FirstOrDefault(a => a.Feld == "BelegSteuer")?.Text ?? string.Empty;

    public bool HatSteuerBeleg => SteuerBelegText.Length > 0;

    private Befehl? _steuerBelegBefehl;

    public Befehl SteuerBelegBefehl => _steuerBelegBefehl ??= new Befehl(
        UebernimmSteuerBeleg, () => !_koordinator.Laeuft);

    private void UebernimmSteuerBeleg()
    {
        if (_koordinator.FragtWegenTabellenAenderung())
        {
            return;
        }

        var kategorie = BelegSteuerarten[_steuerBelegArt];
        decimal satz = 0;
        if (kategorie == Steuerkategorie.Standard
            && !decimal.TryParse(SteuerBelegSatz.Replace("%", string.Empty).Trim(),
                System.Globalization.NumberStyles.Number, De, out satz))
        {
            _koordinator.ZeigeMeldung("Bitte den Steuersatz als Zahl angeben (z. B. 19).", fehler: true);
            return;
        }

        var grund = SteuerkategorieText.MitBefreiungsgrund(kategorie) && !string.IsNullOrWhiteSpace(SteuerBelegGrund)
            ? SteuerBelegGrund.Trim()
            : (string?)null;

        var beleg = _koordinator.Beleg;
        _koordinator.Starte(() => _quelle.SetzeSteuerFuerBeleg(beleg, kategorie, satz, grund), fehler =>
        {
            if (fehler is not null)
            {
                _koordinator.ZeigeMeldung(fehler, fehler: true);
            }
            else
            {
                SteuerBelegOffen = false;
                _koordinator.LadeNeu("Steuer für den ganzen Beleg übernommen – gilt nur für diesen Beleg ("
                                     + "↶ in der Karte „Steuer“ oder unter „Änderungen“).");
            }
        });
    }

    /// <summary>
    /// ↶ „Wie gelesen" der Karte „Steuer für den ganzen Beleg" - nimmt die belegweite Steuer zurück.
    /// </summary>
    internal void NimmSteuerBelegZurueck()
    {
        if (_koordinator.FragtWegenTabellenAenderung())
        {
            return;
        }

        var beleg = _koordinator.Beleg;
        _koordinator.Starte(() => { _quelle.NimmZurueck(beleg, "BelegSteuer"); return true; }, _ =>
        {
            _koordinator.LadeNeu("Steuer für den Beleg zurückgenommen – es gilt wieder die gelesene Steuer.");
        });
    }

    // ---------------------------------------------------------------- Steuerkennzeichen-Spalte (manuell)

    /// <summary>
    /// Ob die Tabelle Kennzeichen → Steuersatz Zeilen enthält.
    /// </summary>
    public bool HatKennzeichen => Kennzeichen.Count > 0;

    /// <summary>
    /// Belegt die Tabelle mit den Steuerkennzeichen des Belegs, wenn er welche führt oder eine Spalte dafür
    /// bestimmt ist.
    /// </summary>
    internal void LadeKennzeichen()
    {
        Kennzeichen.Clear();
        if (MitLayout && !_koordinator.VorschauAktiv
            && (_koordinator.Ansicht.HatSteuerkennzeichen || _koordinator.HatSteuerkennzeichenSpalte))
        {
            foreach (var (kennzeichen, istSatz, sollSatz) in _quelle.SteuerkennzeichenAufBeleg(_koordinator.Beleg))
            {
                Kennzeichen.Add(new KennzeichenZeile(kennzeichen, istSatz, sollSatz));
            }
        }

        Melde(nameof(HatKennzeichen));
    }

    private Befehl? _kennzeichenMerkenBefehl;

    /// <summary>
    /// Übernimmt die Zuordnung Kennzeichen → Steuersatz: im Layoutmodus vorgemerkt, sonst an diesem Beleg.
    /// </summary>
    public Befehl KennzeichenMerkenBefehl => _kennzeichenMerkenBefehl ??= new Befehl(() =>
    {
        var zuordnung = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var zeile in Kennzeichen)
        {
            if (!decimal.TryParse(zeile.Satz.Replace("%", string.Empty).Trim(), System.Globalization.NumberStyles.Number,
                    De, out var wert))
            {
                _koordinator.ZeigeMeldung($"Bitte für „{zeile.Kennzeichen}“ einen Steuersatz angeben (z. B. 19).", fehler: true);
                return;
            }

            zuordnung[zeile.Kennzeichen] = wert;
        }

        if (_koordinator.LayoutBearbeiten)
        {
            Vormerken(KennzeichenArt,
                "Steuerkennzeichen " + string.Join(", ", zuordnung.Select(z => z.Key + " = " + z.Value.ToString("0.##", De) + " %")),
                e => _quelle.SetzeSteuerkennzeichen(e, zuordnung),
                string.Empty);
        }
        else
        {
            if (_koordinator.FragtWegenTabellenAenderung())
            {
                return;
            }

            var beleg = _koordinator.Beleg;
            _koordinator.Starte(() => _quelle.SteuerkennzeichenAmBeleg(beleg, zuordnung), _koordinator.WendeLayoutRegelAn);
        }
    }, () => !_koordinator.Laeuft);

    /// <summary>
    /// Die Betragszeilen des Belegs, die nicht gelesen wurden - orange Rahmen im Beleg.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<FehlendeZeile> FehlendeZeilen => _fehlende;

    private int _fehlendeLauf;

    /// <summary>
    /// Ermittelt die nicht gelesenen Zeilen neu (im Hintergrund, außer bei <c>Sofort</c>). Ein überholter
    /// Durchlauf oder ein inzwischen anderer Beleg verwirft sein Ergebnis.
    /// </summary>
    internal async void LadeFehlendeZeilen()
    {
        var lauf = ++_fehlendeLauf;
        var beleg = _koordinator.Beleg;
        System.Collections.Generic.IReadOnlyList<FehlendeZeile> liste = [];
        if (MitLayout && !_koordinator.Laedt)
        {
            try
            {
                liste = _koordinator.Sofort
                    ? _quelle.FehlendeBetragszeilen(beleg)
                    : await System.Threading.Tasks.Task.Run(() => _quelle.FehlendeBetragszeilen(beleg));
            }
            catch (Exception ex)
            {
                Protokoll.Warnung("Nicht gelesene Zeilen konnten nicht ermittelt werden: " + ex.Message);
                liste = [];
            }
        }

        if (lauf != _fehlendeLauf || !ReferenceEquals(beleg, _koordinator.Beleg) || liste.Count == 0 && _fehlende.Count == 0)
        {
            return;
        }

        _fehlende = liste;
        _koordinator.ZeichneListeNeu();
        Melde(nameof(FehlendeZeilen));
    }

    private Markierung? ZeileBei(int seite, double x, double y) =>
        _fehlende.Select(f => f.Rahmen).Concat(_koordinator.Ansicht.UebergangeneZeilen.Select(u => u.Rahmen))
            .FirstOrDefault(r => Trifft(r, seite, x, y));

    /// <summary>
    /// Rechtsklick auf eine markierte Zeile: das Angebot der Zeilenregel für diese Zeile, falls es eines gibt.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<TabellenMenuePunkt> ZeilenMenueBei(double x, double y)
    {
        var seite = _koordinator.Seite;
        if (!MitLayout || ZeileBei(seite, x, y) is not { } ziel)
        {
            return [];
        }

        var mitte = ziel.Y + ziel.Hoehe / 2;
        var menue = new System.Collections.Generic.List<TabellenMenuePunkt>();
        var angebot = _quelle.ZeilenRegelFuer(_koordinator.Beleg, seite, mitte);
        if (angebot is not null)
        {
            menue.Add(new TabellenMenuePunkt("Zeile „" + PruefViewModel.Kurz(angebot.Zeile) + "“", null, false, false));
            menue.Add(new TabellenMenuePunkt(angebot.Text, () => MerkeZeilenRegel(seite, mitte), false, false));
            menue.Add(new TabellenMenuePunkt("Gilt für diesen Beleg; fürs Layout unter „Fürs Layout merken“.", null, false, true));
        }
        else
        {
            menue.Add(new TabellenMenuePunkt("Diese Zeile liest auch keine Zeilenregel als Position – „＋ Position“ übernimmt sie für diesen Beleg.",
                null, false, false));
        }

        return menue;
    }

    /// <summary>
    /// Übernimmt die Zeilenregel für die Zeile auf Höhe <paramref name="y"/> an diesem Beleg.
    /// </summary>
    internal void MerkeZeilenRegel(int seite, double y)
    {
        if (_koordinator.FragtWegenTabellenAenderung())
        {
            return;
        }

        var beleg = _koordinator.Beleg;
        _koordinator.Starte(() => _quelle.ZeilenRegelAmBeleg(beleg, seite, y), _koordinator.WendeLayoutRegelAn);

    }

    internal void Zeichne(int seite, System.Collections.Generic.ICollection<TabellenForm> formen, bool etwasGewaehlt)
    {
        foreach (var f in _fehlende.Where(f => f.Rahmen.Seite == seite))
        {
            var r = f.Rahmen;
            formen.Add(TabellenForm.Neu(TabellenForm.Rechteck(_koordinator.SeitenHoehe, r.X, r.Y, r.X + r.Breite, r.Y + r.Hoehe, 2),
                Orange, 1.6, Orange, 0.08, true, "Nicht gelesen: „" + f.Text + "“ (" + f.Betrag.ToString("N2", De)
                                                                     + " €) – Rechtsklick: solche Zeilen immer übernehmen",
                etwasGewaehlt ? 0.5 : 1));
        }
    }

    // --- Zeile im Summenbereich zuordnen ---

    private bool _summenZeigen;

    public bool SummenZeigenAktiv => _summenZeigen;

    private void BeginneSummenZeigen()
    {
        _summenZeigen = true;
        Melde(nameof(SummenZeigenAktiv));
        _koordinator.MeldeAbhaengige();
        _koordinator.ZeigeMeldung("Summenbereich: im Beleg auf die Zeile klicken (z. B. „Versand“, „Warenwert 19 %“). Esc bricht ab.", false);
    }

    /// <summary>Beendet den Summenbereich-Modus.</summary>
    internal void BeendeSummenZeigen()
    {
        _summenZeigen = false;
        Melde(nameof(SummenZeigenAktiv));
        _koordinator.MeldeAbhaengige();
    }

    internal bool SummenZeigenAbbrechen()
    {
        if (!_summenZeigen)
        {
            return false;
        }

        BeendeSummenZeigen();
        return true;
    }

    // ------------------------------------------------- Auswahl: fehlenden Betrag nachtragen, zuordnen

    /// <summary>Nur bei einer gewählten Vorauszahlung steht „weglassen" bereit.</summary>
    public bool KannKeinAbschlag => _koordinator.FeldOffen && _koordinator.AuswahlSchluessel == "Vorauszahlung";

    private Befehl? _keinAbschlagBefehl;

    public Befehl KeinAbschlagBefehl => _keinAbschlagBefehl ??= new Befehl(() =>
    {
        if (_koordinator.AuswahlSchluessel is null || _koordinator.FragtWegenTabellenAenderung())
        {
            return;
        }

        var nummer = _koordinator.AuswahlNummer;
        var beleg = _koordinator.Beleg;
        _koordinator.Starte(() => _quelle.WaehleVorauszahlungAb(beleg, nummer), fehler =>
        {
            if (fehler is not null)
            {
                _koordinator.ZeigeMeldung(fehler, fehler: true);
            }
            else
            {
                _koordinator.LadeNeu("Weglassen – gilt nur für diesen Beleg (↶ unter „Änderungen“).");
            }
        });
    }, () => !_koordinator.Laeuft);

    // ----------- Nachfrage an Steuerart, Zahlungsart und Zuschlag/Abzug

    /// <summary>
    /// Nachfrage am Feld „Steuerart“.
    /// </summary>
    public bool KannSteuerartWaehlen => _koordinator.FeldOffen && _koordinator.AuswahlSchluessel == "Steuerart";

    private System.Nullable<int> _steuerartWahl;

    public int SteuerartWahl
    {
        get => _steuerartWahl ?? SteuerartWahlArten.ToList().IndexOf(_koordinator.AuswahlWert);
        set => Setze(ref _steuerartWahl, value < 0 ? null : Math.Min(value, NachfrageSteuerarten.Length - 1));
    }

    internal void AuswahlGeaendert()
    {
        Melde(nameof(KannKeinAbschlag));
        SetzeSteuerartWahlZurueck();
        SetzeZahlungWahlZurueck();
    }

    private void SetzeSteuerartWahlZurueck()
    {
        _steuerartWahl = null;
        Melde(nameof(SteuerartWahl));
        Melde(nameof(KannSteuerartWaehlen));
        Melde(nameof(KannZuAbschlagSatz));
    }

    private Befehl? _steuerartWaehlenBefehl;

    public Befehl SteuerartWaehlenBefehl => _steuerartWaehlenBefehl ??= new Befehl(() =>
    {
        if (SteuerartWahl < 0)
        {
            _koordinator.ZeigeMeldung("Bitte eine Steuerart wählen.", fehler: true);
            return;
        }

        if (_koordinator.FragtWegenTabellenAenderung())
        {
            return;
        }

        var kategorie = NachfrageSteuerarten[SteuerartWahl];
        var beleg = _koordinator.Beleg;
        _koordinator.Starte(() => _quelle.WaehleSteuerart(beleg, kategorie), fehler =>
        {
            if (fehler is not null)
            {
                _koordinator.ZeigeMeldung(fehler, fehler: true);
            }
            else
            {
                _koordinator.LadeNeu("Steuerart „" + SteuerkategorieText.Anzeige(kategorie)
                                                   + "“ übernommen – gilt nur für diesen Beleg (↶ unter „Änderungen“).");
            }
        });
    }, () => !_koordinator.Laeuft);

    /// <summary>Nachfrage am Feld „Zahlungsart“.</summary>
    public bool KannZahlungWaehlen => _koordinator.FeldOffen && _koordinator.AuswahlSchluessel == "Zahlungsart";

    private System.Nullable<int> _zahlungWahl;

    public int ZahlungWahl
    {
        get => _zahlungWahl
               ?? Array.FindIndex(WaehlbareZahlungsarten, z => PruefAnsichtDienst.ZahlungsartText(z) == _koordinator.AuswahlWert);
        set => Setze(ref _zahlungWahl, value < 0 ? null : Math.Min(value, WaehlbareZahlungsarten.Length - 1));
    }

    private void SetzeZahlungWahlZurueck()
    {
        _zahlungWahl = null;
        Melde(nameof(ZahlungWahl));
        Melde(nameof(KannZahlungWaehlen));
    }

    private Befehl? _zahlungWaehlenBefehl;

    public Befehl ZahlungWaehlenBefehl => _zahlungWaehlenBefehl ??= new Befehl(() =>
    {
        if (ZahlungWahl < 0)
        {
            _koordinator.ZeigeMeldung("Bitte die Zahlung wählen.", fehler: true);
            return;
        }

        if (_koordinator.FragtWegenTabellenAenderung())
        {
            return;
        }

        var art = WaehlbareZahlungsarten[ZahlungWahl];
        var beleg = _koordinator.Beleg;
        _koordinator.Starte(() => _quelle.WaehleZahlungsart(beleg, art), fehler =>
        {
            if (fehler is not null)
            {
                _koordinator.ZeigeMeldung(fehler, fehler: true);
            }
            else
            {
                _koordinator.LadeNeu("Zahlung „" + PruefAnsichtDienst.ZahlungsartText(art)
                                                 + "“ übernommen – gilt nur für diesen Beleg (↶ unter „Änderungen“).");
            }
        });
    }, () => !_koordinator.Laeuft);

    /// <summary>Zuschläge und Abzüge können einen eigenen Steuersatz bekommen; ein leeres Feld nimmt ihn zurück.</summary>
    public bool KannZuAbschlagSatz
        => _koordinator.FeldOffen && _koordinator.AuswahlSchluessel is "Zuschlag" or "Abzug";

    public string ZuAbschlagSatz
    {
        get => _zuAbschlagSatz;
        set => Setze(ref _zuAbschlagSatz, value);
    }

    private Befehl? _zuAbschlagSatzBefehl;

    public Befehl ZuAbschlagSatzBefehl => _zuAbschlagSatzBefehl ??= new Befehl(() =>
    {
        if (_koordinator.AuswahlSchluessel is not { } schluessel)
        {
            return;
        }

        var abzug = schluessel == "Abzug";
        var nummer = _koordinator.AuswahlNummer;
        var text = ZuAbschlagSatz.Replace("%", string.Empty).Trim();
        decimal? satz = null;
        if (text.Length > 0)
        {
            if (!decimal.TryParse(text, System.Globalization.NumberStyles.Number, De, out var wert))
            {
                _koordinator.ZeigeMeldung("Bitte den Steuersatz als Zahl angeben (z. B. 19).", fehler: true);
                return;
            }

            satz = wert;
        }

        if (_koordinator.FragtWegenTabellenAenderung())
        {
            return;
        }

        var beleg = _koordinator.Beleg;
        _koordinator.Starte(() => _quelle.SetzeZuAbschlagSatz(beleg, abzug, nummer, satz), fehler =>
        {
            if (fehler is not null)
            {
                _koordinator.ZeigeMeldung(fehler, fehler: true);
            }
            else
            {
                ZuAbschlagSatz = string.Empty;
                var art = abzug ? "Abzug" : "Zuschlag";
                _koordinator.LadeNeu((satz is { } wert
                                         ? art + " mit " + wert.ToString("0.##", De)
                                               + " % Umsatzsteuer – gilt nur für diesen Beleg (↶ unter „Änderungen“)."
                                         : art + ": eigener Steuersatz zurückgenommen."));
            }
        });
    }, () => !_koordinator.Laeuft);

    private static readonly System.Globalization.CultureInfo De = PruefViewModel.DeWerkzeug;

    /// <summary>Wahlpunkte der Nachfrage für den ganzen Beleg: der Standardsatz zuerst.</summary>
    private static readonly Steuerkategorie[] BelegSteuerarten =
    [
        Steuerkategorie.Standard, Steuerkategorie.Nullsatz, Steuerkategorie.Kleinunternehmer,
        Steuerkategorie.Ausfuhr, Steuerkategorie.ReverseCharge, Steuerkategorie.InnergemeinschaftlicheLieferung,
        Steuerkategorie.NichtSteuerbar, Steuerkategorie.Steuerfrei
    ];

    /// <summary>Wahlpunkte der Nachfrage am Feld „Steuerart“: ohne den Standardsatz.</summary>
    private static readonly Steuerkategorie[] NachfrageSteuerarten =
    [
        Steuerkategorie.Nullsatz, Steuerkategorie.Steuerfrei, Steuerkategorie.ReverseCharge,
        Steuerkategorie.InnergemeinschaftlicheLieferung, Steuerkategorie.NichtSteuerbar, Steuerkategorie.Ausfuhr,
        Steuerkategorie.Kleinunternehmer
    ];

    /// <summary>Wahlpunkte der Nachfrage am Zahlungsart-Feld: nichts Offenes zuerst.</summary>
    private static readonly Zahlungsart[] WaehlbareZahlungsarten = [Zahlungsart.Unbekannt, Zahlungsart.Ueberweisung, Zahlungsart.Lastschrift];

    // --- Vorlage & Layout

    /// <summary>Ob der Punkt (x, y) auf der Seite in den Rahmen fällt, mit 2 Punkten Spielraum.</summary>
    internal static bool Trifft(Markierung r, int seite, double x, double y)
    {
        return r.Seite == seite && x >= r.X - 2 && x <= r.X + r.Breite + 2 && y >= r.Y - 2 && y <= r.Y + r.Hoehe + 2;
    }

    /// <summary>
    /// Der gemerkte Wert eines Vorlageneintrags, leer, wenn keiner gemerkt ist.
    /// </summary>
    private string GemerktWert(string schluessel) =>
        _gemerkt.FirstOrDefault(r => r.Schluessel == schluessel)?.Wert ?? string.Empty;

    private System.Collections.Generic.IReadOnlyList<GemerkteRegel> _gemerkt = [];

    /// <summary>
    /// Die Knöpfe der Werkzeugkarte: Steuer für den Beleg, Vorlage & Layout und Zuordnung im Summenbereich.
    /// </summary>
    internal (System.Collections.Generic.IReadOnlyList<WerkzeugKnopf>, System.Collections.Generic.IReadOnlyList<WerkzeugKnopf>,
        System.Collections.Generic.IReadOnlyList<WerkzeugKnopf>) Werkzeuge()
    {
        string VormerkWert(string art, string schluessel) => VorgemerktVon(art)?.Wert ?? GemerktWert(schluessel);

        string Vorgemerkt(string art) => VorgemerktVon(art) is not null ? " (vorgemerkt)" : string.Empty;

        var steuer = new System.Collections.Generic.List<WerkzeugKnopf>();
        var layout = new System.Collections.Generic.List<WerkzeugKnopf>();
        var summen = new System.Collections.Generic.List<WerkzeugKnopf>();
        _gemerkt = MitLayout
            ? (_koordinator.LayoutBearbeiten
                ? _quelle.GemerkteRegeln(_koordinator.Beleg)
                : _quelle.GemerkteRegelnWieGelesen(_koordinator.Beleg))
            : System.Array.Empty<GemerkteRegel>();

        if (_koordinator.HatFelder && !_koordinator.IstLayoutModus)
        {
            steuer.Add(new WerkzeugKnopf(HatSteuerBeleg ? "Steuer für den Beleg ändern …" : "Steuer für den ganzen Beleg …",
                "Alle Positionen mit einem Satz bzw. eine Steuerart ohne Umsatzsteuer (Kleinunternehmer, nicht steuerbar, § 13b …) – "
                + "nur dieser Beleg und nur, wenn der gedruckte Gesamtbetrag damit aufgeht.",
                () => SteuerBelegOffen = !SteuerBelegOffen));
            if (HatSteuerBeleg)
            {
                steuer.Add(new WerkzeugKnopf("↶ Wie gelesen", "Steuer für den Beleg zurücknehmen", NimmSteuerBelegZurueck));
            }
        }

        if (MitLayout)
        {
            var preise = VormerkWert(PreiseArt, PreiseArt);
            var format = VormerkWert(FormatArt, "Zahlformat");
            layout.Add(new WerkzeugKnopf("Preise: " + (preise.Length > 0 ? preise : "automatisch") + Vorgemerkt(PreiseArt) + " ▾",
                "Enthalten die Preise der Tabelle die Umsatzsteuer? Nur wenn das gedruckte Netto damit aufgeht. "
                + "Gilt für diesen Beleg; fürs Layout unter „Fürs Layout merken“.",
                new WahlPunkt[]
                {
                    new("netto (Preise ohne USt)", preise == "netto", () => SetzePreise(false)),
                    new("brutto (Preise enthalten USt)", preise == "brutto", () => SetzePreise(true)),
                    new("automatisch erkennen", preise.Length == 0, () => SetzePreise(null))
                }));
            layout.Add(new WerkzeugKnopf("Zahlen: " + (format.Length > 0 ? Zahlformate.Anzeige(format) : "automatisch") + Vorgemerkt(FormatArt) + " ▾",
                "Wie die Beträge gedruckt sind. Nur wenn das gedruckte Netto damit aufgeht. "
                + "Gilt für diesen Beleg; fürs Layout unter „Fürs Layout merken“.",
                new WahlPunkt[]
                {
                    new("1.234,56", format == "de", () => SetzeZahlformat("de")),
                    new("1,234.56", format == "en", () => SetzeZahlformat("en")),
                    new("in Cent (1234 = 12,34)", format == "cent", () => SetzeZahlformat("cent")),
                    new("automatisch", format.Length == 0, () => SetzeZahlformat(null))
                }));
            summen.Add(new WerkzeugKnopf("Zeile im Beleg zuordnen …",
                "Danach im Beleg auf eine Zeile im Summenbereich klicken: Zuschlag, Abzug, Teil des Nettos bzw. der Steuer oder ignorieren.",
                BeginneSummenZeigen));
        }

        return (steuer, layout, summen);
    }

    internal void MeldeAlles()
    {
        Melde(nameof(SteuerBelegText));
        Melde(nameof(HatSteuerBeleg));
    }

    /// <summary>Preisbasis: im Layoutmodus vorgemerkt, sonst an diesem Beleg übernommen.</summary>
    private void SetzePreise(bool? brutto)
    {
        if (_koordinator.LayoutBearbeiten)
        {
            var anzeige = brutto is { } b ? (b ? "brutto" : "netto") : "automatisch";
            Vormerken(PreiseArt,
                "Preise " + anzeige,
                a => _quelle.SetzePreiseBrutto(a, brutto),
                brutto is { } wahl ? (wahl ? "brutto" : "netto") : string.Empty);
            return;
        }
        var beleg = _koordinator.Beleg;
        _koordinator.Starte(() => _quelle.PreiseBruttoAmBeleg(beleg, brutto), _koordinator.WendeLayoutRegelAn);
    }

    /// <summary>Siehe <see cref="SetzePreise"/>.</summary>
    private void SetzeZahlformat(string? format)
    {
        if (_koordinator.LayoutBearbeiten)
        {
            Vormerken(FormatArt,
                "Zahlen " + Zahlformate.Anzeige(format),
                a => _quelle.SetzeZahlformat(a, format),
                format ?? string.Empty);
            return;
        }
        var beleg = _koordinator.Beleg;
        _koordinator.Starte(() => _quelle.ZahlformatAmBeleg(beleg, format), _koordinator.WendeLayoutRegelAn);
    }

    // --- „Fürs Layout merken": im Layoutmodus werden Einstellungen bis dahin nur vorgemerkt, je Art höchstens eine.
    private const string PreiseArt = "Preise";

    private const string FormatArt = "Zahlen";

    private const string KennzeichenArt = "Steuerkennzeichen";

    private readonly System.Collections.Generic.List<Vormerkung> _vorgemerkt = [];

    /// <summary>Ob Vormerkungen auf „Fürs Layout merken“ warten.</summary>
    internal bool HatVorgemerktes => _vorgemerkt.Count > 0;

    private Vormerkung? VorgemerktVon(string art) => _vorgemerkt.FirstOrDefault(v => v.Art == art);

    private void Vormerken(string art, string text, Func<WartenderBeleg, VorlagenAenderung> tun, string wert)
    {
        var frueher = VorgemerktVon(art);
        if (frueher is not null)
        {
            _vorgemerkt.Remove(frueher);
        }

        var neu = new Vormerkung(art, text, tun, wert);
        _vorgemerkt.Add(neu);
        // Rückschritt: die neue Vormerkung fällt weg, eine ersetzte kommt zurück.
        _koordinator.MerkeRueckschritt(() =>
        {
            if (_vorgemerkt.Remove(neu))
            {
                if (frueher is not null)
                {
                    _vorgemerkt.Add(frueher);
                }

                _koordinator.AktualisiereWerkzeuge();
            }
        });
        _koordinator.AktualisiereWerkzeuge();
        _koordinator.ZeigeMeldung($"{text} vorgemerkt – gilt für das Layout erst mit „Fürs Layout merken“ (vorher wird gegen den Beleg und "
                                  + "frühere Belege geprüft).", false);
    }

    /// <summary>Vormerkungen verwerfen.</summary>
    internal void VerwerfVorgemerktes() => _vorgemerkt.Clear();

    /// <summary>
    /// Schreibt die Vormerkungen der Reihe nach fest. Sind alle geschrieben, folgt <paramref name="danach"/>,
    /// dann das Neuladen mit den gesammelten Meldungen und <paramref name="geladen"/>. Ein Fehler bricht ab.
    /// </summary>
    internal void WendeVorgemerktesAn(Action danach, Action? geladen = null)
    {
        var texte = new System.Collections.Generic.List<string>();
        WendeNaechstesAn();

        void WendeNaechstesAn()
        {
            if (_vorgemerkt.Count == 0)
            {
                danach();
                _koordinator.LadeNeu(string.Join(" ", texte));
                geladen?.Invoke();
                return;
            }
            var schritt = _vorgemerkt[0];
            var beleg = _koordinator.Beleg;
            _koordinator.Starte(() => schritt.Tun(beleg), ergebnis =>
            {
                _vorgemerkt.Remove(schritt);
                if (ergebnis.Fehler is not null)
                {
                    _koordinator.AktualisiereWerkzeuge();
                    _koordinator.MeldeBearbeitung();
                    _koordinator.ZeigeMeldung(schritt.Text + ": " + ergebnis.Fehler, fehler: true);
                }
                else
                {
                    _koordinator.MerkeLayoutAenderung(ergebnis);
                    texte.Add(ergebnis.Meldung);
                    WendeNaechstesAn();
                }
            });
        }
    }

    private sealed record Vormerkung(string Art, string Text, Func<WartenderBeleg, VorlagenAenderung> Tun, string Wert);
}
