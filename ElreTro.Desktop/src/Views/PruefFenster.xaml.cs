/*
 * Sizes the pages of a preview list in an Avalonia window from the bound view model. Opening
 * offsets the toolbar by half the list height; opening and every resize recompute picture and page
 * sizes and push them back into the view model.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ElreTro.Desktop.Themes;
using ElreTro.Desktop.ViewModels;
using ElreTro.Pipeline;
using ElreTro.Pipeline.Layout;
using ElreTro.Pipeline.Rendering;

namespace ElreTro.Desktop.Views
{
    public partial class PruefFenster : Window
    {
        public PruefFenster()
        {
            InitializeComponent();
            Opened    += AchseAusrichten;
            SizeChanged += (_, _) => DatenAktualisieren();
        }

        private static DataTemplate PruefVorlageErstellen()
        {
            return new DataTemplate
            {
                DataType = typeof(PruefViewModel),
                Content  = (Func<IServiceProvider, object>)PruefVorlageInhaltBauen
            };
        }

        private void AchseAusrichten(object? s, EventArgs e)
        {
            double h = PruefListe.Bounds.Height;
            // Before the list has a height, it is estimated from the window height minus fixed
            // chrome; a 600-high window gives 436, so the bottom margin is 218.
            if (h <= 0 && Bounds.Height > 0)
                h = Bounds.Height - 44 - 88 - 32;
            if (h > 0)
                PruefToolbar.Margin = new Avalonia.Thickness(0, 0, 0, h / 2.0);
            DatenAktualisieren();
        }

        private void DatenAktualisieren()
        {
            // Sizing is skipped unless the DataContext is a PruefViewModel.
            if (DataContext is not PruefViewModel vm)
                return;

            double bildbreite = PruefListe.Bounds.Width - 16 - 16;
            vm.BildbreiteAktualisieren(bildbreite);

            // Falls back to 8 items per page when ProSeite is zero or negative.
            int test = vm.ProSeite > 0 ? vm.ProSeite : 8;
            double zielH    = vm.PreviewHeight * 0.95;
            double berecB   = vm.PreviewWidth * 0.95;
            double skaliert = zielH * (vm.SeitenBreite / vm.SeitenHoehe);
            // Width-limited pages take their height from 95% of the width: with a 1000×1000
            // preview and a 2:1 page, 950 becomes 475.
            if (skaliert > berecB)
                zielH = berecB * (vm.SeitenHoehe / vm.SeitenBreite);

            double berecW = skaliert > berecB ? berecB : skaliert;
            double paraW  = Math.Min(vm.Vorschaubreite / vm.SeitenBreite,
                                     vm.Vorschauhoehe  / vm.SeitenHoehe);
            // Rounds up, so 8 items over 3 pages gives 3 rows.
            int    zeilen = (int)Math.Ceiling((double)test / vm.Seiten);
            int    zielP  = (int)Math.Floor(
                (vm.Vorschaubreite - 16.0 - (vm.Seiten - 1) * 8.0) / vm.Seiten / paraW);

            vm.SeitenVorschauAktualisieren(berecW, zielH, zielP - 1, zielP + 1, 0, zeilen - 1);
        }
    }
}
