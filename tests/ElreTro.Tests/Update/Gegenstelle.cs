using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ElreTro.Stubs;

namespace ElreTro.Tests.Update;

/// <summary>
/// Lokale HTTPS-Gegenstelle auf einem freien Port für die Tests des Update-Servers und der
/// Einsendeseite. Ihr selbst ausgestelltes Zertifikat gilt nur diesem Testprozess als vertraut.
/// </summary>
internal sealed class Gegenstelle : IDisposable
{
    private static X509Certificate2 Zertifikat = null!;

    private WebApplication? _app;

    /// <summary>Die Basisadresse, z. B. https://127.0.0.1:41234/.</summary>
    public Uri Adresse { get; private set; } = null!;

    /// <summary>Die angefragten Pfade in ihrer Reihenfolge.</summary>
    public ConcurrentQueue<string> Anfragen { get; } = new();

    /// <summary>Startet die Gegenstelle mit der gegebenen Antwort.</summary>
    public static Gegenstelle Starte(RequestDelegate antwort)
    {
        var stelle = new Gegenstelle();
        var bauer = WebApplication.CreateSlimBuilder();
        bauer.Logging.ClearProviders();
        bauer.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(Zertifikat)));
        stelle._app = bauer.Build();
        stelle._app.Run(kontext =>
        {
            stelle.Anfragen.Enqueue(kontext.Request.Path.Value ?? string.Empty);
            return antwort(kontext);
        });
        stelle._app.StartAsync().GetAwaiter().GetResult();
        // Port 0 lets Kestrel pick a free port; the bound address is read back after the start.
        stelle.Adresse = new Uri($"https://127.0.0.1:{new Uri(stelle._app.Urls.First()).Port}/");
        return stelle;
    }

    /// <summary>Liefert die Dateien eines Ordners aus, wie ein statischer Update-Server.</summary>
    public static Gegenstelle Dateien(string ordner) => Starte(async kontext =>
    {
        string pfad = Path.Combine(ordner, Uri.UnescapeDataString(kontext.Request.Path.Value!.TrimStart('/')));
        if (File.Exists(pfad))
        {
            await kontext.Response.SendFileAsync(pfad);
        }
        else
        {
            kontext.Response.StatusCode = 404;
        }
    });

    public void Dispose() => _app!.DisposeAsync().AsTask().GetAwaiter().GetResult();

    /// <summary>
    /// Macht das Zertifikat und legt es als einzige Vertrauensdatei dieses Testprozesses fest
    /// (SSL_CERT_FILE), bevor der Prozess seine Vertrauensliste zum ersten Mal lädt.
    /// </summary>
    [ModuleInitializer]
    [SuppressMessage("Usage", "CA2255", Justification = "Must run before the first TLS use in the test process.")]
    internal static void Vertraue()
    {
        var pem = Path.Combine(Path.GetTempPath(), $"elretro-tests-{Environment.ProcessId}.pem");
        Zertifikat = SelbstZertifikat.Erzeuge(["localhost"], pem);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => File.Delete(pem);
        if (!OperatingSystem.IsLinux())
        {
            return;
        }
        // The program's own HTTP clients check against the process's trust list. OpenSSL reads
        // SSL_CERT_FILE from the native environment once, at the first chain build, so it is set
        // there and only for this process; the system's certificate directory still counts.
        _ = SetzeUmgebung("SSL_CERT_FILE", pem, 1);
    }

    [DllImport("libc", EntryPoint = "setenv", CharSet = CharSet.Ansi)]
    private static extern int SetzeUmgebung(string name, string wert, int ueberschreiben);
}
