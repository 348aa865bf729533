namespace ElreTro.Desktop.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

public partial class PruefFenster : Window
{
}
