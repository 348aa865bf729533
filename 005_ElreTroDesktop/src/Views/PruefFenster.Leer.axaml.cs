using Avalonia.Controls;

namespace ElreTro.Desktop.Views;

public partial class PruefFenster : Window
{
}
