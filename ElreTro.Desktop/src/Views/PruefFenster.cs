/*
 * Holds per-window state for a partial Avalonia Window: fixed layout and zoom limits, plus mutable
 * pointer positions, scale and a header column list.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views
{
    public partial class PruefFenster : Window
    {
        private bool _schliessenErlaubt;

        private const double MinZoom = 0.35;
        private const double MaxZoom = 8d;
        /// <summary>
        /// Public consts are compiled into referencing assemblies, so a changed value needs those
        /// assemblies rebuilt.
        /// </summary>
        public const double SeitenAbstand = 12d;
        private const double Rand = 8d;
        private const double RechtsMindestens = 600d;
        internal const double InhaltMindestens = 1280d;

        private bool _spalteVonHand;
        private double _massstab;
        /// <summary>
        /// Null means no position is recorded.
        /// </summary>
        private Point? _ziehenAb;
        private Point? _gedruecktBei;
        private bool _manuell;
        private bool _haltSeite;
        private Point? _rahmenAb;
        private int _rahmenSeite;
        private TabellenGriff _griff;
        private MenuFlyout _tabellenMenue;

        internal const double NebenKnopfDaneben = 320d;

        private PositionsZeileAnzeige _gezogen;
        /// <summary>
        /// Starts empty, not null, so it can be enumerated before any assignment.
        /// </summary>
        private IReadOnlyList<KopfleistenSpalte> _kopfleiste = Array.Empty<KopfleistenSpalte>();

        /// <summary>
        /// Static: one value shared by every instance.
        /// </summary>
        private static Action<object> acx;
    }
}
