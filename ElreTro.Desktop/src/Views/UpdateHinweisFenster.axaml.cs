using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
namespace ElreTro.Desktop.Views;
public partial class UpdateHinweisFenster : Window{private readonly DispatcherTimer _zu=new(){Interval=System.TimeSpan.FromMinutes(1)};public UpdateHinweisFenster():this(string.Empty,()=>{}){}public UpdateHinweisFenster(string versionText,System.Action installieren){InitializeComponent();this.FindControl<TextBlock>("Text")!.Text="Version "+versionText+" liegt bereit. Die Installation dauert etwa eine Minute; Windows fragt nicht nach Administratorrechten.";this.FindControl<Button>("Installieren")!.Click+=(_,_)=>{Close();installieren();};this.FindControl<Button>("Spaeter")!.Click+=(_,_)=>Close();_zu.Tick+=(_,_)=>Close();Opened+=(_,_)=>{Unten_rechts();_zu.Start();};Closed+=(_,_)=>_zu.Stop();}private void Unten_rechts(){var screen=Screens.Primary;if(screen==null)return;var area=screen.WorkingArea;double scale=screen.Scaling;int width=(int)(Bounds.Width*scale),height=(int)(Bounds.Height*scale),margin=(int)(12*scale);Position=new PixelPoint(area.Right-width-margin,area.Bottom-height-margin);}}
