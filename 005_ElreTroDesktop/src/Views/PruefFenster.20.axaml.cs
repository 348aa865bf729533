namespace ElreTro.Desktop.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using ElreTro.Desktop.Services;

public partial class PruefFenster : Window
{
}
