/*
 * Gives the review sub-views one access point to the owning PruefViewModel (_vm): it exposes the
 * view model's fields, positions and table state and calls its rebuild methods. Most members
 * forward straight to _vm, while a few bundle steps, such as rebuilding the list and then the
 * markings, or recording an undo step and then reporting the edit.
 */
using Avalonia;
using Avalonia.Media;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Extraction;
namespace ElreTro.Desktop.ViewModels;

public sealed partial class PruefViewModel : ViewModelBasis
{
    /// <summary>
    /// Sammelstelle für das Sichten der Prüfungspunkte. Die Untersichten melden ihre
    /// Änderungen hier — der Koordinator ist die einzige Stelle, die das entscheidet.
    /// </summary>
    private sealed partial class Koordinator : IPruefKoordinator
    {
        /// <summary>
        /// Only a fixed column with the role "Steuerkennzeichen" counts; an unfixed column with
        /// that role leaves this false.
        /// </summary>
        public bool HatSteuerkennzeichenSpalte =>
            _vm.TabellenSpalten.Any(s => s.Spalte.Festgelegt && s.Spalte.Rolle == "Steuerkennzeichen");
        public decimal? HaeufigsterSatz => _vm.HaeufigsterSatz;
        /// <summary>
        /// Fields without a Stelle are filtered out first, so the null-forgiving access in the
        /// projection holds.
        /// </summary>
        public IEnumerable<(string Schluessel, Markierung Stelle)> FeldStellen =>
            _vm.Felder.Where(f => f.Feld.Stelle is not null)
                .Select(f => (f.Feld.Schluessel, f.Feld.Stelle!));
        public IEnumerable<Markierung> PositionsStellen =>
            _vm.Positionen.SelectMany(p => p.Position.Stellen);
        public void BeendeSummenZeigen() => _vm.Layoutwerkzeuge.BeendeSummenZeigen();
        public void ZeichneListeNeu()
        {
            _vm.BaueListe();
            _vm.BaueMarkierungen();
        }
        /// <summary>
        /// The draft is returned only while a table is open; otherwise this is null even if
        /// _entwurf is set.
        /// </summary>
        public TabellenEntwurf? Entwurf => _vm._tabelle is null ? null : _vm._entwurf;
        /// <summary>
        /// Write-only, so sub-views can set the hint but cannot read it back.
        /// </summary>
        public string? SpaltenHinweis { set => _vm._spaltenHinweis = value; }
        public void ZeigeVorschau(TabellenEntwurf entwurf, TabellenVorschau? fertig = null,
            bool angeboten = false) =>
            _vm.ZeigeVorschau(entwurf, fertig, angeboten);
        public void OeffneTabelleZumRahmen(Action<bool> danach) => _vm.OeffneTabelleZumRahmen(danach);
        public void MerkeRueckschritt(Action zurueck)
        {
            // The step holds no values (null, null, false), only the undo callback, so undoing it
            // just runs that callback.
            _vm._verlauf.Add(new BearbeitungsSchritt(null, null, false, zurueck));
            _vm.MeldeBearbeitung();
        }
        public void AktualisiereWerkzeuge() => _vm.BaueWerkzeugPlaetze();
        public void LeereAntwortVorschau()
        {
            _vm.AntwortVorschau = null;
        }
        public void PunktGewechselt()
        {
            // Every field and position is notified first, then the count of readings still to
            // clarify is reported and the markings are rebuilt.
            foreach (var f in _vm.Felder) f.MeldePunkt();
            foreach (var p in _vm.Positionen) p.MeldePunkt();
            _vm.Melde(nameof(LesartenUnterZuKlaeren));
            _vm.BaueMarkierungen();
        }
    }
}
