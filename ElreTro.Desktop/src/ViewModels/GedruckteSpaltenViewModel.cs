using ElreTro.Betrieb;

namespace ElreTro.Desktop.ViewModels;

/// <summary>„Spalten wie gedruckt“: die Spalten aus der Druckzeile gewinnen und als Vorschau zeigen; ein mehrdeutiger Kopf lässt sich auf Wunsch teilen.
/// Übernommen oder verworfen wird über die Vorschau-Leiste.</summary>
public sealed class GedruckteSpaltenViewModel : ViewModelBasis
{
    private readonly IGedruckteSpaltenQuelle _quelle;
    private readonly IPruefKoordinator _koordinator;

    /// <summary>Gesetzt, solange nach einem fehlenden Rahmen die Tabellenansicht geöffnet wird: der dort angelegte Rahmen wird dann gleich vermessen.</summary>
    private bool _gedrucktNachRahmen;

    internal GedruckteSpaltenViewModel(IGedruckteSpaltenQuelle quelle, IPruefKoordinator koordinator)
    {
        _quelle = quelle;
        _koordinator = koordinator;
    }

    /// <summary>Die Hinweise zu den wie gedruckt gewonnenen Spalten, solange die Vorschau aktiv ist.</summary>
    public string GedrucktHinweise =>
        _gedruckt is not null && _koordinator.VorschauAktiv ? string.Join(" ", _gedruckt.Hinweise) : string.Empty;

    public bool HatGedrucktHinweise => GedrucktHinweise.Length > 0;

    /// <summary>Die Hinweise zu den mehrdeutigen Köpfen und die Frage, ob geteilt werden soll.</summary>
    public string TeilungsText => _gedruckt is null
        ? string.Empty
        : string.Join(" ", _gedruckt.Teilungen.Select(t => t.Hinweis)) + " Spalten teilen?";

    /// <summary>Wahr, solange ein geteilter Zuschnitt bereitsteht und die Vorschau aktiv ist.</summary>
    public bool HatTeilungsVorschlag => _gedruckt?.EntwurfGeteilt is not null && _koordinator.VorschauAktiv;

    /// <summary>
    /// Created once, on first access. It is disabled while the coordinator is running.
    /// </summary>
    public Befehl SpaltenWieGedrucktBefehl => field ??= new Befehl(SpaltenWieGedruckt, () => !_koordinator.Laeuft);

    public Befehl SpaltenTeilenBefehl => field ??= new Befehl(() =>
    {
        // Splitting is offered only once: the split draft is removed from the result before it is
        // shown.
        if (_gedruckt?.EntwurfGeteilt is not { } geteilt) return;
        _gedruckt = _gedruckt with { EntwurfGeteilt = null };
        _koordinator.SpaltenHinweis = "Spalten geteilt – bitte die Bedeutungen prüfen.";
        MeldeAlles();
        _koordinator.ZeigeVorschau(geteilt, null, angeboten: true);
    });

    /// <summary>Das letzte Ergebnis von „Spalten wie gedruckt“.</summary>
    private GedruckteSpalten? _gedruckt;

    internal void Zuruecksetzen() => _gedruckt = null;

    internal void MeldeAlles()
    {
        Melde(nameof(HatTeilungsVorschlag)); Melde(nameof(TeilungsText));
        Melde(nameof(GedrucktHinweise)); Melde(nameof(HatGedrucktHinweise));
    }

    /// <summary>Spalten wie gedruckt für den wartenden Beleg und den aktuellen Entwurf gewinnen; das Ergebnis wird als Vorschau gezeigt.</summary>
    public void SpaltenWieGedruckt()
    {
        // Die Quelle läuft im Hintergrund; Beleg und Entwurf werden vorher festgehalten.
        var beleg = _koordinator.Beleg;
        var bereich = _koordinator.Entwurf;
        _koordinator.Starte(() => _quelle.SpaltenWieGedruckt(beleg, bereich), ZeigeGedruckt);
    }

    private void ZeigeGedruckt(GedruckteSpalten ergebnis)
    {
        if (ergebnis.Entwurf is null)
        {
            _koordinator.ZeigeMeldung(ergebnis.Fehler ?? "Keine gedruckten Spalten gefunden.", fehler: true);
            // The text of the error decides this. Only an error that mentions "Rahmen" opens the
            // table view.
            if (ergebnis.Fehler?.Contains("Rahmen", StringComparison.Ordinal) == true)
                OeffneTabelleZumRahmen();
            return;
        }
        // The result is stored only when there is a draft, so an error keeps the previous result.
        _gedruckt = ergebnis;
        _koordinator.SpaltenHinweis = "Spalten wie gedruckt – bitte die Bedeutungen prüfen, " +
            "dann „" + (_koordinator.IstLayoutModus ? "Fürs Layout merken" : "Übernehmen") + "“ oder „Verwerfen“.";
        _koordinator.ZeigeVorschau(ergebnis.Entwurf, ergebnis.Vorschau, angeboten: true);
    }

    private void OeffneTabelleZumRahmen()
    {
        _gedrucktNachRahmen = true;
        _koordinator.OeffneTabelleZumRahmen(geoeffnet =>
        {
            // If the table view was not opened, the flag is cleared so a later frame is not
            // measured by mistake.
            if (!geoeffnet) _gedrucktNachRahmen = false;
        });
    }

    /// <summary>Wurde die Tabellenansicht wegen eines fehlenden Rahmens geöffnet, wird der eben angelegte
    /// Rahmen gleich vermessen. Gibt true, wenn es geschehen ist.</summary>
    internal bool ImRahmen(TabellenEntwurf rahmen)
    {
        if (!_gedrucktNachRahmen) return false;
        // The flag is cleared before starting, so only one frame per request is measured
        // automatically.
        _gedrucktNachRahmen = false;
        var beleg = _koordinator.Beleg;
        _koordinator.Starte(() => _quelle.SpaltenWieGedruckt(beleg, rahmen), ZeigeGedruckt);
        return true;
    }
}
