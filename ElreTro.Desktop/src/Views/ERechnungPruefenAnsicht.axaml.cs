/*
 * Avalonia user control whose constructor loads the layout declared in its paired XAML markup.
 */
using Avalonia.Controls;

namespace ElreTro.Desktop.Views
{
    public partial class ERechnungPruefenAnsicht : UserControl
    {
        public ERechnungPruefenAnsicht()
        {
            InitializeComponent();
        }
    }
}
