/*
 * Checks a signed file in two stages. WindowsVertrauen asks WinVerifyTrust whether the
 * Authenticode signature and its chain hold, with revocation left unchecked. SignaturBindung then
 * reads the signing certificate, builds its chain to find the self-signed root, and collects the
 * certificate's enhanced key usages. The pure Pruefe compares signer name, root thumbprint and
 * usages against fixed values, in that order, and returns the first mismatch as a message.
 * PruefeDatei returns null only when every stage passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ElreTro.Signatur;

/// <summary>
/// Prueft die Authenticode-Signatur einer Datei mit den Mitteln von Windows.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsVertrauen
{
    // WINTRUST_ACTION_GENERIC_VERIFY_V2: Signatur plus Vertrauenskette.
    private static Guid Aktion = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Returns 0 when the file's signature and chain are trusted; any other value is an HRESULT
    /// describing the failure.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr fenster, ref Guid aktion, ref VertrauensDaten daten);

    /// <summary>
    /// Null, wenn die Signatur traegt; sonst der HRESULT von WinVerifyTrust.
    /// Widerrufe werden hier nicht geprueft.
    /// </summary>
    public static int? Pruefe(string datei)
    {
        // The path goes into unmanaged UTF-16 memory because DateiInfo carries it as a raw
        // pointer. It must stay valid until both WinVerifyTrust calls finish, which the finally
        // block ensures.
        var datei_path = Marshal.StringToHGlobalUni(datei);
        var info = Marshal.AllocHGlobal(Marshal.SizeOf<DateiInfo>());
        try
        {
            // Handle and Subjekt stay zero, so only the path identifies the file.
            Marshal.StructureToPtr(new DateiInfo
            {
                Groesse = (uint)Marshal.SizeOf<DateiInfo>(),
                Pfad = datei_path
            }, info, false);

            // Each struct's size field is filled with its marshalled size, as WinVerifyTrust
            // expects. Fields not set here stay zero.
            var daten = new VertrauensDaten
            {
                Groesse = (uint)Marshal.SizeOf<VertrauensDaten>(),
                Oberflaeche = 2,      // WTD_UI_NONE
                Widerruf = 0,         // WTD_REVOKE_NONE
                Art = 1,              // WTD_CHOICE_FILE
                Datei = info,
                Zustand = 1           // WTD_STATEVERIFY_NEW
            };
            var ergebnis = WinVerifyTrust(IntPtr.Zero, ref Aktion, ref daten);
            // The close call releases the state that the verify call opened. Its own result is
            // ignored, so the first call's result is what gets returned.
            daten.Zustand = 2;        // WTD_STATEVERIFY_CLOSE
            WinVerifyTrust(IntPtr.Zero, ref Aktion, ref daten);
            // Success maps to null. Any nonzero HRESULT is passed through unchanged.
            return ergebnis == 0 ? null : ergebnis;
        }
        finally
        {
            Marshal.FreeHGlobal(info);
            Marshal.FreeHGlobal(datei_path);
        }
    }

    /// <summary>
    /// Sequential layout mirrors the native WINTRUST_FILE_INFO, so the field order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DateiInfo
    {
        public uint Groesse;
        public IntPtr Pfad;
        public IntPtr Handle;
        public IntPtr Subjekt;
    }

    /// <summary>
    /// Mirrors the native WINTRUST_DATA field by field; reordering would corrupt the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct VertrauensDaten
    {
        public uint Groesse;
        public IntPtr Richtlinie;
        public IntPtr Sip;
        public uint Oberflaeche;
        public uint Widerruf;
        public uint Art;
        public IntPtr Datei;
        public uint Zustand;
        public IntPtr ZustandsDaten;
        public IntPtr Adresse;
        public uint Optionen;
        public uint Kontext;
        public IntPtr Einstellungen;
    }
}

/// <summary>
/// Bindet das Setup an den Hersteller: der Name im Signaturzertifikat, die Wurzel
/// der Kette und die Kennung des Herstellers beim Signaturdienst muessen passen.
/// </summary>
internal static class SignaturBindung
{
    private const string ZugelassenerName = "Muster Softwarehaus GmbH";

    /// <summary>
    /// Compared case-insensitively, so upper- or lower-case hex thumbprints both match.
    /// </summary>
    private const string WurzelFingerabdruck = "F40042E2E5F7E8EF8189FED15519AECE42C3BFA2";

    public static readonly string[] Kennungen = { "1.3.6.1.4.1.311.97.<KENNUNG>" };

    /// <summary>Die Bindung als reine Funktion, damit sie ohne Windows pruefbar bleibt. Null ohne Befund.</summary>
    public static string? Pruefe(string signierer, IEnumerable<string> verwendungen, string? wurzel)
    {
        // Ordinal comparison demands the exact characters, including case.
        var erlaubt = string.Equals(signierer, ZugelassenerName, StringComparison.Ordinal);
        if (!erlaubt)
        {
            return $"Das Setup ist von „{signierer}“ signiert, nicht von „{ZugelassenerName}“.";
        }

        // A null root, meaning no chain to a self-signed root was found, also fails here.
        if (!string.Equals(wurzel, WurzelFingerabdruck, StringComparison.OrdinalIgnoreCase))
        {
            return $"Das Setup trägt den Namen „{ZugelassenerName}“, seine Signatur stammt aber nicht vom Signaturdienst des Herstellers.";
        }

        // One matching usage suffices. A certificate without any enhanced key usage fails.
        if (!verwendungen.Any(v => Kennungen.Contains(v, StringComparer.Ordinal)))
        {
            return $"Das Setup trägt den Namen „{ZugelassenerName}“, aber nicht die Kennung des Herstellers beim Signaturdienst.";
        }

        return null;
    }

    [SupportedOSPlatform("windows")]
    public static string? PruefeDatei(string datei, Action<string>? auskunft = null)
    {
        // The Windows trust check runs first. The certificate stages are reached only for a file
        // Windows already trusts.
        var pruefung = WindowsVertrauen.Pruefe(datei);
        if (pruefung != null)
        {
            // X8 prints the HRESULT as eight hex digits. For example, -2146761472 appears as
            // 800B0100.
            return $"Das Setup ist nicht gültig signiert (0x{pruefung.Value:X8}).";
        }

        // Declared outside the try so the finally block can dispose whatever Import loaded.
        var beigelegte = new X509Certificate2Collection();
        try
        {
            using var angegeben = X509Certificate.CreateFromSignedFile(datei);
            using var zertifikat = new X509Certificate2(angegeben);
            try
            {
                // Loads the certificates embedded in the signature. When this fails, chain
                // building falls back to the certificate stores alone.
                beigelegte.Import(datei);
            }
            catch (CryptographicException)
            {
                // Ohne beigelegte Zertifikate geht es mit dem Zertifikatsspeicher weiter.
            }

            // The chain is built offline first and retried with downloads only if that yields no
            // self-signed root. The flag feeds the diagnostic line only.
            var ohneDownload = WurzelVon(zertifikat, beigelegte, nachladen: false);
            var ketteOhneNachladen = ohneDownload != null;
            ohneDownload ??= WurzelVon(zertifikat, beigelegte, nachladen: true);

            var verwendungen = Verwendungen(zertifikat);
            auskunft?.Invoke($"Beigelegte Zertifikate: {beigelegte.Count}; Kette ohne Nachladen: {(ketteOhneNachladen ? "ja" : "nein")}; " +
                $"Wurzel: {ohneDownload ?? "keine"}; Zwecke: {string.Join(", ", verwendungen)}");
            // Passes the subject's simple name; false selects the subject rather than the issuer.
            return Pruefe(
                zertifikat.GetNameInfo(X509NameType.SimpleName, false),
                verwendungen,
                ohneDownload
            );
        }
        catch (CryptographicException ex)
        {
            return $"Die Signatur des Setups ließ sich nicht lesen: {ex.Message}";
        }
        finally
        {
            // Runs on every outcome, including early returns and caught read errors.
            foreach (var z in beigelegte)
            {
                z.Dispose();
            }
        }
    }

    /// <summary>Die Zwecke (Enhanced Key Usage), die im Zertifikat stehen.</summary>
    internal static List<string> Verwendungen(X509Certificate2 zertifikat) =>
        zertifikat.Extensions
            .OfType<X509EnhancedKeyUsageExtension>()
            .SelectMany(e => e.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>())
            .Select(o => o.Value ?? string.Empty)
            .ToList();

    /// <summary>
    /// Der Fingerabdruck der selbstsignierten Wurzel, in die die Kette fuehrt; sonst null.
    /// </summary>
    internal static string? WurzelVon(
        X509Certificate2 blatt,
        X509Certificate2Collection beigelegt,
        bool nachladen,
        X509Certificate2Collection? eigeneWurzeln = null)
    {
        using var kette = new X509Chain();
        // Revocation is skipped, and the time flags let expired or not-yet-valid certificates
        // still form a chain.
        kette.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        kette.ChainPolicy.DisableCertificateDownloads = !nachladen;
        kette.ChainPolicy.VerificationFlags =
            X509VerificationFlags.IgnoreNotTimeValid |
            X509VerificationFlags.IgnoreCtlNotTimeValid |
            X509VerificationFlags.IgnoreNotTimeNested;
        // Embedded certificates serve as candidate intermediates for building the chain.
        kette.ChainPolicy.ExtraStore.AddRange(beigelegt);

        // Eigene Wurzeln ersetzen den Zertifikatsspeicher des Rechners.
        if (eigeneWurzeln != null)
        {
            kette.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            kette.ChainPolicy.CustomTrustStore.AddRange(eigeneWurzeln);
        }

        try
        {
            // Build returns false on any error not ignored above, for example an untrusted root,
            // and then no thumbprint is returned.
            if (!kette.Build(blatt) || kette.ChainElements.Count == 0)
            {
                return null;
            }

            // The last element is the top of the built chain.
            var wurzel = kette.ChainElements[^1].Certificate;
            // A certificate counts as self-signed when its subject and issuer names are
            // byte-for-byte equal; otherwise null is returned.
            return wurzel.SubjectName.RawData.AsSpan().SequenceEqual(wurzel.IssuerName.RawData)
                ? wurzel.Thumbprint
                : null;
        }
        finally
        {
            // Jedes Element der Kette haelt ein eigenes Zertifikat.
            foreach (var element in kette.ChainElements)
            {
                // Disposed even after a failed Build, so no element certificate is left
                // undisposed.
                element.Certificate.Dispose();
            }
        }
    }
}
