// Stand-in helper (not part of the product): makes the self-signed certificate that the two stand-in
// servers in stubs/ (UpdateServer, NachbauEmpfang) present. The real update and submission servers
// can't be had here; a try trusts this certificate only for itself, through SSL_CERT_FILE pointing at
// the PEM file written here.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ElreTro.Stubs;

/// <summary>
/// Selbst ausgestelltes Zertifikat einer Ersatz-Gegenstelle, gültig für die genannten Namen und 127.0.0.1.
/// </summary>
public static class SelbstZertifikat
{
    /// <summary>
    /// Erzeugt das Zertifikat und schreibt seinen öffentlichen Teil als PEM nach <paramref name="pemDatei"/>.
    /// </summary>
    public static X509Certificate2 Erzeuge(IEnumerable<string> namen, string pemDatei)
    {
        using var schluessel = RSA.Create(2048);
        var liste = namen.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        var anfrage = new CertificateRequest($"CN={liste.FirstOrDefault() ?? "localhost"}",
            schluessel, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (string name in liste)
        {
            san.AddDnsName(name);
        }
        san.AddIpAddress(IPAddress.Loopback);
        anfrage.CertificateExtensions.Add(san.Build());
        // A self-signed leaf that is also marked as CA is accepted as its own trust anchor by OpenSSL.
        anfrage.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        anfrage.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var zertifikat = anfrage.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
        File.WriteAllText(pemDatei, zertifikat.ExportCertificatePem() + "\n");
        // Re-imported from PKCS#12 so that the private key is usable by SslStream on every platform.
        return X509CertificateLoader.LoadPkcs12(zertifikat.Export(X509ContentType.Pfx), null);
    }
}
