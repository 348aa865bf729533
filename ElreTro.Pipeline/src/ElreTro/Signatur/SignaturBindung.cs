using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ElreTro.Signatur;

/// <summary>
/// Prüft an einer fertigen Setup-Datei Herausgeber, Vertrauenskette und
/// Kennung des Zertifikats, bevor sie ausgeführt wird.
/// </summary>
internal static class SignaturBindung
{
    /// <summary>Der Herausgeber des Herstellers.</summary>
    public const string Herausgeber = "Privilio IT Solution e. K.";

    /// <summary>
    /// Fingerabdruck der Wurzel der Signaturkette. An der Wurzel bindet die
    /// Prüfung den Namen des Herausgebers: ein selbst ausgestelltes Zertifikat
    /// mit demselben Herausgeberfeld bleibt draußen.
    /// </summary>
    public const string Wurzel = "F40042E2E5F7E8EF8189FED15519AECE42C3BFA2";

    /// <summary>
    /// Die erweiterten Schlüsselverwendungen, von denen das Zertifikat
    /// mindestens eine tragen muss.
    /// </summary>
    public static readonly string[] Kennungen =
    [
        "1.3.6.1.4.1.311.97.129446739.485719872.473698588.178963068",
    ];

    /// <summary>Prüft Herausgeber, Wurzel und Kennung.</summary>
    /// <returns>Grund, die Datei nicht auszuführen – null, wenn alles stimmt.</returns>
    public static string? Pruefe(string? signierer, IEnumerable<string?> verwendungen, string? wurzel)
    {
        // The publisher name must match exactly, case included; a null signer never matches.
        if (!string.Equals(signierer, Herausgeber, StringComparison.Ordinal))
            return $"Das Setup ist von „{signierer}“ signiert, nicht von „{Herausgeber}“.";
        // The name alone is not enough: the chain root's thumbprint must also match, compared
        // ignoring case since thumbprints are hex.
        if (!string.Equals(wurzel, Wurzel, StringComparison.OrdinalIgnoreCase))
            return "Das Setup trägt den Namen „Privilio IT Solution e. K.“, " +
                "seine Signatur stammt aber nicht vom Signaturdienst des Herstellers.";
        // At least one of the certificate's enhanced key usages must be a listed identifier; an
        // empty list always fails.
        if (!verwendungen.Any(v => Kennungen.Contains(v, StringComparer.Ordinal)))
            return "Das Setup trägt den Namen „Privilio IT Solution e. K.“, " +
                "aber nicht die Kennung des Herstellers beim Signaturdienst.";
        return null;
    }

    /// <summary>
    /// Erst prüft Windows die Signatur der Datei, dann werden Wurzel,
    /// Herausgeber und Verwendungen am Zertifikat der Signatur geprüft.
    /// Die Kette wird zuerst ohne, dann mit Nachladen gebildet.
    /// </summary>
    /// <returns>Grund, die Datei nicht auszuführen – null bei Lauf.</returns>
    [SupportedOSPlatform("windows")]
    public static string? PruefeDatei(string datei, Action<string>? auskunft = null)
    {
        // Windows verifies the file signature first; without that, the certificate read below
        // would not prove the file is intact.
        if (WindowsVertrauen.Pruefe(datei) is { } nichtVertraut)
            return $"Das Setup ist nicht gültig signiert (0x{nichtVertraut:X8}).";
        var beigelegt = new X509Certificate2Collection();
        try
        {
            using var signatur = X509Certificate.CreateFromSignedFile(datei);
            using var blatt = new X509Certificate2(signatur);
            // Certificates embedded in the signature are used as intermediates for building the
            // chain.
            try { beigelegt.Import(datei); }
            catch (CryptographicException) { /* Liegen keine Zertifikate bei, gibt es nichts zu prüfen. */ }
            // The chain is first built offline from local stores and embedded certificates; only
            // if that finds no self-issued root are certificates downloaded.
            var wurzel = WurzelVon(blatt, beigelegt, nachladen: false);
            var ohneNachladen = wurzel is not null;
            wurzel ??= WurzelVon(blatt, beigelegt, nachladen: true);
            var verwendungen = Verwendungen(blatt);
            auskunft?.Invoke($"Beigelegte Zertifikate: {beigelegt.Count}; Kette ohne Nachladen: " +
                $"{(ohneNachladen ? "ja" : "nein")}; Wurzel: {wurzel ?? "keine"}; " +
                $"Zwecke: {string.Join(", ", verwendungen)}");
            // The publisher is taken from the leaf certificate's subject, not its issuer.
            return Pruefe(blatt.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
                verwendungen, wurzel);
        }
        catch (CryptographicException e)
        {
            return $"Die Signatur des Setups ließ sich nicht lesen: {e.Message}";
        }
        finally
        {
            // Imported certificates are disposed even when reading the signature throws.
            foreach (var zertifikat in beigelegt) zertifikat.Dispose();
        }
    }

    internal static List<string> Verwendungen(X509Certificate2 zertifikat) =>
        zertifikat.Extensions.OfType<X509EnhancedKeyUsageExtension>()
            .SelectMany(e => e.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>())
            .Select(o => o.Value ?? string.Empty).ToList();

    /// <returns>
    /// Der Fingerabdruck der Wurzel, wenn die Kette bis zu einer selbst
    /// ausgestellten Wurzel reicht – sonst null.
    /// </returns>
    internal static string? WurzelVon(
        X509Certificate2 blatt, X509Certificate2Collection beigelegt, bool nachladen,
        X509Certificate2Collection? eigeneWurzeln = null)
    {
        using var kette = new X509Chain();
        // Revocation is not checked and expired or misnested validity periods are ignored, so an
        // expired but timestamped signature still yields a root.
        kette.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        kette.ChainPolicy.DisableCertificateDownloads = !nachladen;
        kette.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid
            | X509VerificationFlags.IgnoreCtlNotTimeValid
            | X509VerificationFlags.IgnoreNotTimeNested;
        kette.ChainPolicy.ExtraStore.AddRange(beigelegt);
        if (eigeneWurzeln is not null)
        {
            // Test callers can pass their own roots to replace the system trust store.
            kette.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            kette.ChainPolicy.CustomTrustStore.AddRange(eigeneWurzeln);
        }
        try
        {
            // A chain that fails to build gives no root at all, never a partial one.
            if (!kette.Build(blatt) || kette.ChainElements.Count == 0) return null;
            var wurzel = kette.ChainElements[^1].Certificate;
            // The last element counts as root only if subject and issuer are byte-identical, i.e.
            // it issued itself.
            return wurzel.SubjectName.RawData.AsSpan().SequenceEqual(wurzel.IssuerName.RawData)
                ? wurzel.Thumbprint : null;
        }
        finally
        {
            // Chain elements hold their own certificate instances, which must be disposed
            // separately from the chain.
            foreach (var glied in kette.ChainElements) glied.Certificate.Dispose();
        }
    }
}

/// <summary>
/// Die Windows-Vertrauensprüfung (WinVerifyTrust, Softpub) einer Datei.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsVertrauen
{
    /// <returns>Der Rückgabecode der Prüfung – null bei Lauf.</returns>
    public static int? Pruefe(string datei)
    {
        var pfad = Marshal.StringToHGlobalUni(datei);
        var info = Marshal.AllocHGlobal(Marshal.SizeOf<DateiInfo>());
        try
        {
            Marshal.StructureToPtr(new DateiInfo
            {
                Groesse = (uint)Marshal.SizeOf<DateiInfo>(), Pfad = pfad,
            }, info, false);
            // The size fields must equal the marshalled struct sizes; WinVerifyTrust uses them to
            // tell which fields are present.
            var daten = new VertrauensDaten
            {
                Groesse = (uint)Marshal.SizeOf<VertrauensDaten>(),
                Oberflaeche = 2u, // WTD_UI_NONE
                Widerruf = 0u, // WTD_REVOKE_NONE
                Art = 1u, // WTD_CHOICE_FILE
                Datei = info,
                Zustand = 1u, // WTD_STATEACTION_VERIFY
            };
            var ergebnis = WinVerifyTrust(nint.Zero, ref Aktion, ref daten);
            // A successful verify allocates state that has to be released with a second call,
            // whatever the first result was.
            daten.Zustand = 2u; // WTD_STATEACTION_CLOSE
            WinVerifyTrust(nint.Zero, ref Aktion, ref daten);
            // Zero means trusted; any other code is passed on unchanged to be shown as hex.
            return ergebnis == 0 ? null : ergebnis;
        }
        finally
        {
            // Both native buffers are freed even if the call throws; the struct holds only the
            // path pointer, so freeing order does not matter.
            Marshal.FreeHGlobal(info);
            Marshal.FreeHGlobal(pfad);
        }
    }

    /// <summary>
    /// The software-publisher verification action; passed by reference as the API requires.
    /// </summary>
    private static Guid Aktion = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential)]
    private struct DateiInfo
    {
        public uint Groesse;
        public nint Pfad;
        public nint Handle;
        public nint Subjekt;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct VertrauensDaten
    {
        public uint Groesse;
        public nint Richtlinie;
        public nint Sip;
        public uint Oberflaeche;
        public uint Widerruf;
        public uint Art;
        public nint Datei;
        public uint Zustand;
        public nint ZustandsDaten;
        public nint Adresse;
        public uint Optionen;
        public uint Kontext;
        public nint Einstellungen;
    }

    [DllImport("wintrust.dll", SetLastError = false, ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint fenster, ref Guid aktion, ref VertrauensDaten daten);
}
