/*
 * Shows one payment-code layout as a selectable tile. It holds the design, an optional preview
 * image and a chosen flag, and the image and flag raise change notifications through Setze. Its
 * command hands the tile's own design back to the callback given by whoever creates the tile.
 */
using System;
using Avalonia.Media;
using ElreTro.Core;
using ElreTro.Pdf;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels
{
    public sealed class BezahlCodeKachel : ViewModelBasis
    {
        private bool _gewaehlt;
        private Avalonia.Media.IImage? _bild;

        internal BezahlCodeKachel(BezahlCodeDesign design, Avalonia.Media.IImage? bild, Action<BezahlCodeDesign> waehlen)
        {
            Design = design;
            _bild = bild;
            // The lambda captures the constructor's design, so each tile's command reports its own
            // design to the shared callback.
            Waehlen = new Befehl(() => waehlen(design));
        }

        public BezahlCodeDesign Design { get; }

        public Avalonia.Media.IImage? Bild
        {
            get => _bild;
            internal set => Setze(ref _bild, value);
        }

        public bool Gewaehlt
        {
            get => _gewaehlt;
            internal set => Setze(ref _gewaehlt, value);
        }

        public Befehl Waehlen { get; }

        /// <summary>
        /// Any design not named in the switch gets the Kopfband text.
        /// </summary>
        public string Beschreibung => Design switch
        {
            BezahlCodeDesign.Quer => "Quer: Code links, Betrag und Verwendungszweck rechts",
            BezahlCodeDesign.Schlicht => "Schlicht: nur der Code und eine Zeile Text",
            BezahlCodeDesign.FertigAusgefuellt => "Fertig ausgefüllt: Pfeil auf ein Handy mit ausgefüllter Überweisung",
            _ => "Kopfband: Rahmen mit Band, darunter Betrag und Verwendungszweck",
        };
    }
}
