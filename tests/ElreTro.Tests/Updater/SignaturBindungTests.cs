/*
 * Tests the updater's SignaturBindung checks, which tie a setup's signature to an exact publisher
 * name, a root thumbprint and a usage identifier. Pruefe takes the signer name, the list of usage
 * identifiers and the root thumbprint, and returns null on a match or a finding text for what did
 * not match. WurzelVon follows a certificate chain to its self-issued root, and Verwendungen reads
 * the enhanced key usage identifiers of a certificate. The chain test creates a root and a leaf in
 * memory with ECDSA P-256, so no certificate store and no network are needed.
 */
extern alias Updater;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Updater::ElreTro.Signatur;
using Xunit;

namespace ElreTro.Tests.Updater;

public class SignaturBindungTests
{
    /// <summary>
    /// The usage identifier the signature must carry; the cases pass it next to a second
    /// identifier, so Pruefe has to find it within a list.
    /// </summary>
    private const string Kennung = "1.3.6.1.4.1.311.97.129446739.485719872.473698588.178963068";

    /// <summary>
    /// Cases: the exact signer name passes with either accepted root thumbprint; the comparison is
    /// case-sensitive, so the lowercase name fails; a null signer, an unknown or null root and a
    /// missing identifier each fail with their own finding.
    /// </summary>
    [Theory]
    [InlineData("Privilio IT Solution e. K.", SignaturBindung.Wurzel, Kennung, null)]
    [InlineData("Privilio IT Solution e. K.", "f40042e2e5f7e8ef8189fed15519aece42c3bfa2", Kennung, null)]
    [InlineData("privilio it solution e. k.", SignaturBindung.Wurzel, Kennung, "nicht von „Privilio IT Solution e. K.“")]
    [InlineData(null, SignaturBindung.Wurzel, Kennung, "nicht von „Privilio IT Solution e. K.“")]
    [InlineData("Privilio IT Solution e. K.", "0000000000000000000000000000000000000000", Kennung, "nicht vom Signaturdienst")]
    [InlineData("Privilio IT Solution e. K.", null, Kennung, "nicht vom Signaturdienst")]
    [InlineData("Privilio IT Solution e. K.", SignaturBindung.Wurzel, "1.3.6.1.5.5.7.3.3", "nicht die Kennung")]
    [InlineData("Privilio IT Solution e. K.", SignaturBindung.Wurzel, null, "nicht die Kennung")]
    public void Herausgeber_wurzel_und_kennung_muessen_passen(string? signierer, string? wurzel, string? kennung, string? befund)
    {
        // A null case passes an empty list; the wrong-identifier case passes a list where that
        // identifier appears twice and Kennung is absent.
        var verwendungen = kennung == null ? Array.Empty<string?>() : new[] { "1.3.6.1.5.5.7.3.3", kennung };
        var ergebnis = SignaturBindung.Pruefe(signierer, verwendungen, wurzel);
        if (befund == null)
        {
            Assert.Null(ergebnis);
        }
        else
        {
            // Only part of the finding is compared, so the wording around it can change without
            // breaking the test.
            Assert.Contains(befund, ergebnis);
        }
    }

    [Fact]
    public void Kette_fuehrt_nur_zu_einer_selbst_ausgestellten_wurzel()
    {
        using var wurzelSchluessel = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var wurzelAnfrage = new CertificateRequest("CN=Wurzel", wurzelSchluessel, HashAlgorithmName.SHA256);
        // Basic constraints mark the root as a certificate authority, without a path length limit
        // and as critical, so chain building accepts it as an issuer.
        wurzelAnfrage.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var wurzel = wurzelAnfrage.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        using var blattSchluessel = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var blattAnfrage = new CertificateRequest("CN=Privilio IT Solution e. K.", blattSchluessel, HashAlgorithmName.SHA256);
        // The leaf carries Kennung as its only enhanced key usage, marked non-critical.
        blattAnfrage.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(Kennung) }, false));
        // The leaf is signed by the root with serial bytes 1, 2, 3 and a validity inside the
        // root's.
        using var blatt = blattAnfrage.Create(wurzel, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddMonths(1), [1, 2, 3]);

        // nachladen false keeps chain building offline, and eigeneWurzeln supplies the root as
        // trust anchor, so the result is that root's thumbprint.
        Assert.Equal(wurzel.Thumbprint, SignaturBindung.WurzelVon(blatt, [], nachladen: false, eigeneWurzeln: [wurzel]));
        // Verwendungen returns exactly the identifiers in the leaf's extension, here the single
        // Kennung.
        Assert.Equal([Kennung], SignaturBindung.Verwendungen(blatt));
        // Without its issuer the chain does not reach a root, so there is no thumbprint to bind.
        using var fremd = new CertificateRequest("CN=Fremd", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // The foreign self-signed certificate did not issue the leaf, so the chain cannot be
        // completed and null comes back.
        Assert.Null(SignaturBindung.WurzelVon(blatt, [], nachladen: false, eigeneWurzeln: [fremd]));
    }
}
