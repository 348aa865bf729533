using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ElreTro.Tests.Update;

/// <summary>
/// Lokale HTTPS-Gegenstelle auf einem freien Port für die Tests des Update-Servers und der
/// Einsendeseite. Ihr selbst ausgestelltes Zertifikat gilt nur diesem Testprozess als vertraut.
/// </summary>
internal sealed class Gegenstelle : IDisposable
{
    private static readonly Lazy<X509Certificate2> Zertifikat = new(Vertraue);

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
        bauer.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(Zertifikat.Value)));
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

    private static X509Certificate2 Vertraue()
    {
        using var schluessel = RSA.Create(2048);
        var anfrage = new CertificateRequest("CN=ElreTro.Tests Gegenstelle", schluessel,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        anfrage.CertificateExtensions.Add(san.Build());
        anfrage.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var erzeugt = anfrage.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        var zertifikat = X509CertificateLoader.LoadPkcs12(erzeugt.Export(X509ContentType.Pfx), null);
        // The program's own HTTP clients validate against the machine's trust; the user's root store
        // is part of it on Linux, and the entry is taken out again when the test process ends.
        var oeffentlich = X509CertificateLoader.LoadCertificate(zertifikat.RawData);
        using (var speicher = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            speicher.Open(OpenFlags.ReadWrite);
            speicher.Add(oeffentlich);
        }
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            using var speicher = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            speicher.Open(OpenFlags.ReadWrite);
            speicher.Remove(oeffentlich);
        };
        return zertifikat;
    }
}
