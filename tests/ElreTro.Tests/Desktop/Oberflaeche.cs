using Avalonia;
using Avalonia.Headless;
using ElreTro.Betrieb;
using ElreTro.Desktop.ViewModels;
using ElreTro.Pipeline;
using ElreTro.Tests.Pipeline;

[assembly: AvaloniaTestApplication(typeof(ElreTro.Tests.Desktop.Oberflaeche))]

namespace ElreTro.Tests.Desktop;

/// <summary>Die App der Oberfläche auf der Headless-Plattform; die Tests laufen auf ihrem UI-Thread.</summary>
public sealed class Oberflaeche
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<ElreTro.Desktop.App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });

    /// <summary>Führt <paramref name="test"/> auf dem UI-Thread der Headless-App aus.</summary>
    public static void Lauf(Action test) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(Oberflaeche).Assembly)
            .Dispatch(test, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>Ein Datenordner mit einer Firma, deren Dienst einen Beleg zur Prüfung hält.</summary>
    internal static Datenordner MitWartendemBeleg()
    {
        var d = new Datenordner();
        var betrieb = d.Betrieb;
        using var watcher = new HotfolderWatcher([betrieb], _ => d.Dienst());
        watcher.VerarbeiteEreignis(betrieb, d.LegeRechnung(betrieb.Hotfolder));
        return d;
    }

    /// <summary>Das Hauptfenster-Modell über dem Datenordner, so wie die App es baut.</summary>
    internal static HauptViewModel Haupt(Datenordner d) => new(new VerwaltungsFassade(d.Umgebung));
}
