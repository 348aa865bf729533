/*
 * Manages user-drawn "never read" areas in the layout view: a rectangle-drawing mode, toolbar
 * buttons that list the existing areas, and their grey hatched overlay on the page. Werkzeuge
 * reloads the cached list for the current document; Zeichne draws from that cache, and the menu
 * indices refer to it. Until Werkzeuge runs, the cache is empty and nothing is drawn. Adding or
 * removing an area goes through the coordinator's Starte, which pairs the source call with
 * WendeLayoutRegelAn.
 */
using System.Collections.Generic;
using System.Linq;
using ElreTro.Betrieb;
using ElreTro.Extraction;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Die Sperrbereiche im Layout: der Rahmenzug, die Werkzeugknöpfe und die Zeichnung der schon
/// gewählten Bereiche. Den gemeinsamen Rahmenzug bedient der Koordinator; ein fremder Rahmenzug
/// wird beendet, bevor dieser beginnt.
/// </summary>
public sealed class SperrbereichViewModel : ViewModelBasis
{
    private const string SperrGrau = "#6B7280";

    private readonly ISperrbereichQuelle _quelle;
    private readonly IPruefKoordinator _koordinator;
    private bool _sperrRahmenAktiv;
    private IReadOnlyList<SperrBereich> _sperrbereiche = System.Array.Empty<SperrBereich>();

    internal SperrbereichViewModel(ISperrbereichQuelle quelle, IPruefKoordinator koordinator)
    {
        _quelle = quelle;
        _koordinator = koordinator;
    }

    public bool SperrRahmenAktiv
    {
        get => _sperrRahmenAktiv;
        // Setze reports true only on an actual change, so dependents are refreshed only when the
        // mode really flips.
        private set { if (Setze(ref _sperrRahmenAktiv, value)) _koordinator.MeldeAbhaengige(); }
    }

    /// <summary>Werkzeugknöpfe der Sperrbereiche: Rahmenzug und „Bereiche nie lesen ▾“.</summary>
    internal IReadOnlyList<WerkzeugKnopf> Werkzeuge()
    {
        // The list is reloaded on every call, so each menu entry's index i matches its position in
        // this freshly loaded list.
        _sperrbereiche = _quelle.Sperrbereiche(_koordinator.Beleg);
        var liste = new List<WerkzeugKnopf>
        {
            new("Bereich nie lesen …",
                "Im Beleg einen Rahmen um einen Kasten ziehen, der nicht zur Rechnung gehört (Werbung, Bankdaten, " +
                "Rücksendeadresse) – er wird nicht mehr gelesen (für diesen Beleg; fürs Layout unter „Fürs Layout merken“). " +
                "Seite 1 gilt nur für die erste Seite, ein Rahmen auf einer Folgeseite für alle Folgeseiten.", BeginneSperrRahmen),
        };
        // The dropdown appears only when areas exist. For example, three areas give "Bereiche nie
        // lesen: 3 ▾" with three release entries.
        if (_sperrbereiche.Count > 0)
            liste.Add(new WerkzeugKnopf($"Bereiche nie lesen: {_sperrbereiche.Count} ▾",
                "Im Beleg grau schraffiert. Ein Eintrag gibt den Bereich wieder frei (für diesen Beleg; fürs Layout unter " +
                "„Fürs Layout merken“).",
                _sperrbereiche.Select((b, i) => new WahlPunkt("Wieder lesen: " + b.Anzeige, false,
                    () => EntferneSperrbereich(i))).ToList()));
        return liste;
    }

    private void BeginneSperrRahmen()
    {
        // Other rectangle modes are ended first, so only one drawing mode is active at a time.
        _koordinator.BeendeAndereRahmen();
        SperrRahmenAktiv = true;
        _koordinator.ZeigeMeldung("Rahmen um den Bereich ziehen, der nicht gelesen werden soll (Esc bricht ab).", false);
    }

    public void SperrRahmenAbbrechen()
    {
        if (!SperrRahmenAktiv) return;
        SperrRahmenAktiv = false;
        _koordinator.LeereMeldung();
    }

    internal void SperrbereichAusRahmen(double x1, double y1, double x2, double y2)
    {
        // The mode ends before the table-change check, so it is off even when that check stops the
        // change.
        SperrRahmenAktiv = false;
        if (_koordinator.FragtWegenTabellenAenderung()) return;
        // Document and page are read into locals now, so the started action uses these values
        // rather than re-reading the coordinator later.
        var beleg = _koordinator.Beleg;
        int seite = _koordinator.Seite;
        _koordinator.Starte(() => _quelle.SperrbereichAmBeleg(beleg, seite, x1, y1, x2, y2), _koordinator.WendeLayoutRegelAn);
    }

    private void EntferneSperrbereich(int nummer)
    {
        if (_koordinator.FragtWegenTabellenAenderung()) return;
        var beleg = _koordinator.Beleg;
        _koordinator.Starte(() => _quelle.SperrbereichWiederLesenAmBeleg(beleg, nummer), _koordinator.WendeLayoutRegelAn);
    }

    /// <summary>Vorhandene Sperrbereiche grau schraffiert – der Überlagerungsrahmen der Seite.</summary>
    internal void Zeichne(int seite, ICollection<TabellenForm> formen)
    {
        // Only areas whose GiltAuf accepts this page are drawn.
        foreach (var bereich in _sperrbereiche.Where(b => b.GiltAuf(seite)))
            formen.Add(TabellenForm.Neu(
                TabellenForm.Rechteck(_koordinator.SeitenHoehe, bereich.Links, bereich.Unten, bereich.Rechts, bereich.Oben, 2),
                SperrGrau, 1.2, SperrGrau, 0.22, true,
                "Wird nicht gelesen – freigeben unter „Bereiche nie lesen ▾“", 1));
    }
}
