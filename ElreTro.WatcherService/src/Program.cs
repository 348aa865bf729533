using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ElreTro.Core;
using ElreTro.Betrieb;
using ElreTro.Pipeline;

namespace ElreTro.WatcherService;

/// <summary>Einstiegspunkt des Hintergrunddienstes. Ueber
/// <see cref="WindowsServiceLifetimeHostBuilderExtensions.UseWindowsService"/> laeuft der Host
/// unter dem Windows Service Control Manager; als <c>.exe</c> direkt aufgerufen laeuft dasselbe
/// Programm als Konsolenprozess.</summary>
public static class Programm
{
    public static int Main(string[] args)
    {
        // Das Datenordner-Setup laeuft ohne Host und liefert seinen eigenen Rueckgabewert.
        if (args.Length != 0 && DatenordnerSetup.IstSetupArgument(args[0]))
            return DatenordnerSetup.Hauptprogramm(args);

        // Das Lizenz-Setup laeuft ebenfalls ohne Host.
        if (args.Length != 0 && string.Equals(args[0], "--setup-lizenz", StringComparison.OrdinalIgnoreCase))
            return LizenzSetup.Hauptprogramm(args);

        // Der Basisordner (--basis) wird gesetzt, bevor die Arbeitsumgebung ermittelt wird.
        OrdnerKonventionen.SetzeBasis(OptionWert(args, "--basis"));
        var umgebung = OrdnerKonventionen.Umgebung();
        OrdnerHinweise.Anlegen(umgebung);

        // The crash handler is registered before the host is built so failures during host
        // construction are caught too.
        Absturzfaenger.Registriere("Dienst");
        using IHost host = Host.CreateDefaultBuilder(args)
            .UseWindowsService()
            .ConfigureLogging((context, logging) =>
            {
                logging.AddConsole();
                // Windows-Ereignisanzeige nur unter Windows.
                if (OperatingSystem.IsWindows()) logging.AddEventLog();
            })
            .ConfigureServices((context, services) =>
            {
                services.AddHostedService(sp =>
                    new WatcherWorker(umgebung, sp.GetService<ILogger<WatcherWorker>>()));
            })
            .Build();

        // Run blocks until the host shuts down; the exit code is 0 then, while a worker failure
        // ends the process earlier through Environment.Exit(1).
        host.Run();
        return 0;
    }

    private static string? OptionWert(string[] args, string option)
    {
        // The loop stops one before the end because an option needs a following value; a trailing
        // option with no value yields null.
        for (int i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], option, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }
}
