using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace QuareLia.Windows.Controller;

internal static class Authenticode
{
    internal const string ArtifactSigningUsage = "1.3.6.1.4.1.311.97.1.0";
    internal const string ExecutionStubName = "QuareLia_ExecutionStub.exe";
    /// <summary>
    /// Two files of one release may be signed at most this far apart.
    /// </summary>
    internal static readonly TimeSpan OneSigningSession = TimeSpan.FromHours(24);

    /// <summary>The organisation name every Microsoft certificate carries.</summary>
    private const string MicrosoftOrganization = "Microsoft Corporation";
    /// <summary>
    /// CERT_E_UNTRUSTEDROOT: the signature is intact but the chain ends in a root the system does
    /// not trust.
    /// </summary>
    private const int CertEUntrustedRoot = unchecked((int)0x800B0109);
    private const string ArtifactSigningArc = "1.3.6.1.4.1.311.97.";

    /// <summary>The Authenticode signature of a signed file.</summary>
    /// <remarks>
    /// <see cref="Signer"/> is the leaf certificate of the chain the verifier built, <c>Root</c> the certificate at the top of that chain.
    /// </remarks>
    internal sealed record Signature(
        Authenticode.Trust Trust,
        X509Certificate2 Signer,
        int Result,
        X509Certificate2? Root = null,
        DateTimeOffset? SignedAt = null);

    internal enum Trust
    {
        Trusted,
        UntrustedRoot,
        Invalid
    }

    internal static Signature Inspect(string path)
    {
        var (result, chained, root) = Verify(path);

        var trust = result switch
        {
            0 => Authenticode.Trust.Trusted,
            CertEUntrustedRoot => Authenticode.Trust.UntrustedRoot,
            _ => Authenticode.Trust.Invalid
        };

        // An invalid signature, or one without a signer certificate, carries no certificates.
        if (trust is Authenticode.Trust.Invalid || chained is null)
        {
            chained?.Dispose();
            root?.Dispose();
            // The signer is null here despite the non-nullable type. Callers must check Trust
            // before touching Signer.
            return new(Authenticode.Trust.Invalid, null!, result);
        }

        return new(trust, chained, result, root, ReadTimestamp(path));
    }

    /// <summary>
    /// The list is distinct and sorted so that two certificates with the same usages in any order
    /// compare equal element by element in Signed. The base Artifact Signing usage is left out
    /// because every such certificate carries it.
    /// </summary>
    internal static string[] IdentityUsages(X509Certificate2 certificate) =>
        [.. certificate.Extensions
                .OfType<X509EnhancedKeyUsageExtension>()
                .SelectMany(extension => extension.EnhancedKeyUsages.Cast<Oid>())
                .Select(usage => usage.Value ?? "")
                .Where(value => value.StartsWith(ArtifactSigningArc, StringComparison.Ordinal) && value != ArtifactSigningUsage)
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)];

    /// <summary>
    /// What makes an installation unusable or misused. Empty when every executable image under the app directory is signed by the expected identity
    /// (or, apart from our own executables, validly by Microsoft), all of them in the same release, and no signing certificate has been revoked.
    /// </summary>
    internal static IReadOnlyList<string> Problems(string appDirectory, Identity identity, Func<X509Certificate2, bool>? isRevoked = null)
    {
        isRevoked ??= IsRevokedOnline;
        var problems = new List<string>();

        // Our own executables must be present.
        var named = new[] { "QuareLia.exe", "QuareLia.dll" }.Select(name => Path.Combine(appDirectory, name)).ToArray();
        foreach (var path in named)
        {
            if (!File.Exists(path))
            {
                problems.Add($"{Path.GetFileName(path)} is missing");
            }
        }

        var ours = Path.Combine(appDirectory, ExecutionStubName);
        var authenticated = new List<(string File, Signature Signature)>();
        // Subdirectories are searched too, so an image placed anywhere under the app directory is
        // checked.
        foreach (var file in Directory.EnumerateFiles(appDirectory, "*", SearchOption.AllDirectories))
        {
            // Only executable images carry a signature to check.
            if (!IsPortableExecutable(file)) continue;

            var signature = Inspect(file);
            var name = Path.GetRelativePath(appDirectory, file);
            if (identity.Signed(signature))
            {
                authenticated.Add((name, signature));
                continue;
            }

            // Certificates of files that were not authenticated are disposed here. Authenticated
            // ones stay alive for the checks below and are disposed in the finally block.
            using var signer = signature.Signer;
            using var root = signature.Root;

            // Apart from our own executables, a file validly signed by Microsoft is accepted.
            if (!named.Append(ours).Any(own => InstallLayout.SamePath(own, file))
                && signature?.Trust is Trust.Trusted
                && signer is not null && IsMicrosoft(signer))
                continue;

            // A mismatch names the other signer only when there is a certificate to name.
            // Otherwise the raw verifier result is shown, for example 0x800B0109.
            problems.Add(signature?.Trust is not Trust.Invalid && signer is { } certificate
                ? $"{name} {identity.Mismatch(certificate)}"
                : $"{name} is not validly signed (0x{signature?.Result:X8})");
        }

        try
        {
            // Every authenticated file must come from the same release as QuareLia.exe.
            problems.AddRange(FromAnotherRelease(authenticated.Select(entry => (entry.File, entry.Signature.SignedAt))));

            // Each distinct certificate once, as revocation is checked over the network.
            foreach (var certificate in authenticated.Select(entry => entry.Signature.Signer).DistinctBy(certificate => certificate.Thumbprint))
            {
                // isRevoked can be replaced, so the check runs without the network.
                if (isRevoked(certificate))
                    problems.Add($"the certificate {certificate.Thumbprint} ({certificate.Subject}) has been revoked");
            }
        }
        finally
        {
            foreach (var (_, signature) in authenticated)
            {
                signature.Signer?.Dispose();
                signature.Root?.Dispose();
            }
        }

        return problems;
    }

    /// <summary>The signing identity a file must carry to be accepted.</summary>
    internal sealed class Identity
    {
        private readonly X509Certificate2 certificate;
        private readonly Kind kind;
        private readonly string[] identityUsages;
        private readonly byte[]? anchor;

        private Identity(X509Certificate2 certificate, Kind kind, byte[]? anchor)
        {
            this.certificate = certificate;
            this.kind = kind;
            this.anchor = anchor;
            // The usages are captured once from the remembered certificate and later compared
            // against each signer's.
            identityUsages = IdentityUsages(certificate);
        }

        private enum Kind { Service, Trusted, Exact }

        internal static Identity? Of(Signature? signature)
        {
            if (signature is null || signature.Trust is Trust.Invalid || signature.Signer is not { } signer) return null;

            // Tied to the service that issued it rather than to a subject name anyone can be given.
            return IsArtifactSigning(signer)
                ? new(signer, Kind.Service, signature.Root is { } root ? AnchorOf(root) : null)
                : new(signer, signature.Trust is Trust.Trusted ? Kind.Trusted : Kind.Exact, null);
        }

        internal string Subject => certificate.Subject;

        /// <summary>
        /// The thumbprints are shown when the subjects agree, because the subject alone would then
        /// not tell the two certificates apart.
        /// </summary>
        internal string Mismatch(X509Certificate2 signer) => string.Equals(signer.Subject, certificate.Subject, StringComparison.Ordinal)
            ? $"is signed by another certificate named '{signer.Subject}' (thumbprint {signer.Thumbprint}, not {certificate.Thumbprint})"
            : $"is signed by '{signer.Subject}', not '{certificate.Subject}'";

        internal bool Signed(Signature? signature)
        {
            if (signature is null || signature.Trust is Trust.Invalid || signature.Signer is not { } signer) return false;

            return kind switch
            {
                Kind.Trusted => signature.Trust is Trust.Trusted
                                && string.Equals(signer.Subject, certificate.Subject, StringComparison.Ordinal)
                                && !IsArtifactSigning(signer),
                Kind.Exact => signer.RawData.AsSpan().SequenceEqual(certificate.RawData),

                // The remembered root key where there is one, else the system's trust.
                _ => (anchor is { } bytes ? signature.Root is { } root && AnchorOf(root).AsSpan().SequenceEqual(bytes) : signature.Trust is Trust.Trusted)
                     && string.Equals(signer.Subject, certificate.Subject, StringComparison.Ordinal)
                     && IsArtifactSigning(signer)
                     && IdentityUsages(signer).AsSpan().SequenceEqual(identityUsages, StringComparer.Ordinal)
            };
        }

        private static byte[] AnchorOf(X509Certificate2 root) => root.PublicKey.ExportSubjectPublicKeyInfo();
    }

    /// <summary>The files whose signing time lies more than a signing session away from that of QuareLia.exe.</summary>
    internal static IEnumerable<string> FromAnotherRelease(IEnumerable<(string File, DateTimeOffset? SignedAt)> ours)
    {
        var files = ours.ToList();
        // Names are relative to the app directory, so only the top-level QuareLia.exe is the
        // reference. Without it, or without its timestamp, no file is reported as being from
        // another release.
        var core = files.FirstOrDefault(file => string.Equals(file.File, "QuareLia.exe", StringComparison.OrdinalIgnoreCase)).SignedAt;
        if (core is not { } at) yield break;

        foreach (var (file, signedAt) in files)
        {
            // The files of one release are signed within a day of each other.
            if (signedAt is { } stamp && (stamp - at).Duration() <= OneSigningSession) continue;

            yield return $"{file} was not signed with QuareLia.exe ({signedAt?.ToString("u", CultureInfo.InvariantCulture) ?? "no timestamp"}," +
                         $" not {at.ToString("u", CultureInfo.InvariantCulture)}): it is from another release";
        }
    }

    /// <summary>Whether the certificate has been revoked, asked of the certificate's own issuer over the network.</summary>
    internal static bool IsRevokedOnline(X509Certificate2 certificate)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;

        // Trust deliberately not required: only revocation is asked, and the signature is checked on its own.
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
        chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(10);

        try
        {
            chain.Build(certificate);
        }
        catch (CryptographicException)
        {
            // A chain that cannot be built counts as not revoked, so a network failure alone never
            // marks a certificate revoked.
            return false;
        }

        // Element 0 is the certificate passed in; only its own revocation matters, matching
        // EndCertificateOnly.
        return chain.ChainElements.Count > 0
            && chain.ChainElements[0].ChainElementStatus.Any(status => status.Status.HasFlag(X509ChainStatusFlags.Revoked));
    }

    /// <summary>
    /// Whether the file is an executable. A file that cannot be read counts as one, so that it is still checked.
    /// </summary>
    internal static bool IsPortableExecutable(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            Span<byte> signature = stackalloc byte[64];
            // Offset 60 of the 64-byte DOS header holds the offset of the PE signature. A file
            // shorter than 64 bytes or without MZ is not an image.
            if (stream.Read(signature) < signature.Length || signature[0] is not (byte)'M' || signature[1] is not (byte)'Z') return false;

            var pe = BitConverter.ToInt32(signature[60..]);
            // The offset must leave room for the 4 signature bytes inside the file.
            if (pe < 0 || pe > stream.Length - 4) return false;

            stream.Position = pe;
            Span<byte> pointer = stackalloc byte[4];
            return stream.Read(pointer) is 4 && pointer.SequenceEqual("PE\0\0"u8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Reporting true sends the file on to Inspect, where an unreadable file fails
            // verification and is listed as a problem instead of being skipped.
            return true;
        }
    }

    internal static bool IsMicrosoft(X509Certificate2 certificate) => string.Equals(Organization(certificate), MicrosoftOrganization, StringComparison.Ordinal);

    /// <summary>
    /// Whether the certificate asserts, among its extended-key-usage OIDs, Artifact Signing.
    /// </summary>
    internal static bool IsArtifactSigning(X509Certificate2 certificate) =>
        certificate.Extensions
            .OfType<X509EnhancedKeyUsageExtension>()
            .SelectMany(extension => extension.EnhancedKeyUsages.Cast<Oid>())
            .Any(usage => usage.Value == ArtifactSigningUsage);

    private static string? Organization(X509Certificate2 certificate)
    {
        // O is not necessarily a RelativeDistinguishedName's only attribute, in which case there is no one value to return.
        foreach (var name in certificate.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true))
        {
            if (!name.HasMultipleElements && name.GetSingleElementType().Value == "2.5.4.10") return name.GetSingleElementValue();
        }

        return null;
    }

    /// <summary>When the signature at <paramref name="path"/> was made, if it carries a timestamp.</summary>
    internal static DateTimeOffset? ReadTimestamp(string path)
    {
        // Only the first signer's timestamp is read, the same signer the verifier's chain is taken
        // from.
        if (ReadSignedCms(path) is not { SignerInfos.Count: > 0 } signed) return null;
        var signer = signed.SignerInfos[0];

        // An RFC 3161 timestamp, carried as an unsigned attribute.
        foreach (var attribute in signer.UnsignedAttributes)
        {
            // The OID of Authenticode's RFC 3161 countersignature.
            if (attribute.Oid?.Value != "1.3.6.1.4.1.311.3.3.1") continue;

            foreach (var token in attribute.Values)
            {
                // The first token that decodes gives the time; undecodable tokens are skipped.
                if (Rfc3161TimestampToken.TryDecode(token.RawData, out var timestamp, out _))
                    return timestamp.TokenInfo.Timestamp;
            }
        }

        // Otherwise the signing time of a countersigner.
        foreach (var countersigner in signer.CounterSignerInfos)
        foreach (var attribute in countersigner.SignedAttributes)
        foreach (var clock in attribute.Values)
        {
            if (clock is Pkcs9SigningTime signedAt)
                return new DateTimeOffset(signedAt.SigningTime.ToUniversalTime(), TimeSpan.Zero);
        }

        return null;
    }

    /// <summary>The CMS signature the file carries in its certificate table, if it has one we can decode.</summary>
    private static SignedCms? ReadSignedCms(string path)
    {
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // LeaveOpen keeps the FileStream usable for the seek and reads below after the headers
            // are parsed.
            using var image = new PEReader(file, PEStreamOptions.LeaveOpen);

            // The certificate table is outside every section and is located by a file offset, not an address.
            if (image.PEHeaders.PEHeader?.CertificateTableDirectory is not { Size: > 8 and var size, RelativeVirtualAddress: > 0 and var offset } directory
                || (long)offset + size > file.Length)
                return null;

            file.Position = offset;
            Span<byte> header = stackalloc byte[8];
            file.ReadExactly(header);
            // The WIN_CERTIFICATE header is a 4-byte length, a 2-byte revision and a 2-byte
            // certificate type at offset 6. The length includes these 8 bytes, so a length of 4096
            // leaves 4088 bytes of CMS.
            var length = BitConverter.ToInt32(header);
            if (BitConverter.ToUInt16(header[6..]) is not 2 // PKCS#7 signed data, the certificate type signtool writes
                || length <= header.Length || length > directory.Size) return null;

            var block = new byte[length - header.Length];
            file.ReadExactly(block);

            var cms = new SignedCms();
            cms.Decode(block);
            return cms;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or BadImageFormatException or CryptographicException or InvalidOperationException)
        {
            return null;
        }
    }

    private static (int Result, X509Certificate2? Signer, X509Certificate2? Root) Verify(string path)
    {
        var action = NativeMethods.GenericVerifyV2;

        var fileInfo = new NativeMethods.FileInfo
        {
            Size = (uint)Marshal.SizeOf<NativeMethods.FileInfo>(),
            FilePath = Marshal.StringToHGlobalUni(path)
        };

        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<NativeMethods.FileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            var trustData = new NativeMethods.TrustData
            {
                Size = (uint)Marshal.SizeOf<NativeMethods.TrustData>(),
                UiChoice = NativeMethods.UiNone,
                RevocationChecks = NativeMethods.RevokeNone,
                UnionChoice = NativeMethods.ChoiceFile,
                File = fileInfoPtr,
                StateAction = NativeMethods.StateActionVerify,

                // No revocation checks here, so the call stays off the network; revocation is asked separately.
                ProviderFlags = NativeMethods.RevocationCheckNone
            };

            // A window handle of -1 (INVALID_HANDLE_VALUE) means no window, so no UI can appear.
            var result = NativeMethods.WinVerifyTrust(new IntPtr(-1), ref action, ref trustData);

            // The signer's certificate and the top of the chain the verifier built for it.
            try
            {
                // Both certificates are read while the state is still open.
                return (result, CertificateFromChain(trustData.StateData, true), CertificateFromChain(trustData.StateData, false));
            }
            finally
            {
                // The state must be closed in every case to free what the verify call kept. The
                // certificates have already been copied out by this point, so the close cannot
                // invalidate them.
                trustData.StateAction = NativeMethods.StateActionClose;
                NativeMethods.WinVerifyTrust(new IntPtr(-1), ref action, ref trustData);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPtr);
            Marshal.FreeHGlobal(fileInfo.FilePath);
        }
    }

    /// <summary>The first or the last certificate of the chain the verifier built for the signer.</summary>
    /// <remarks>Reads the certificate count of CRYPT_PROVIDER_SGNR and the certificate context of CRYPT_PROVIDER_CERT directly.</remarks>
    private static X509Certificate2? CertificateFromChain(IntPtr state, bool first)
    {
        if (state == IntPtr.Zero) return null;
        var signedState = NativeMethods.WTHelperProvDataFromStateData(state);
        if (signedState == IntPtr.Zero) return null;

        // The first signer, not a countersigner.
        var signer = NativeMethods.WTHelperGetProvSignerFromChain(signedState, 0, false, 0);
        if (signer == IntPtr.Zero) return null;

        // CRYPT_PROVIDER_SGNR starts with a 4-byte cbStruct and an 8-byte FILETIME, so the chain's
        // certificate count sits at byte 4 + 8 = 12. A count of zero or less leaves no certificate
        // to pick.
        var length = Marshal.ReadInt32(signer, 12);
        if (length <= 0) return null;
        // Index 0 is the signer's own certificate and length - 1 is the top of the chain. With a
        // chain of 3 certificates the root is index 2.
        var cert = NativeMethods.WTHelperGetProvCertFromChain(signer, (uint)(first ? 0 : length - 1));

        if (cert == IntPtr.Zero) return null;
        // The certificate context is the second field of CRYPT_PROVIDER_CERT. It follows a 4-byte
        // cbStruct padded to pointer alignment, so it sits at IntPtr.Size. X509Certificate2
        // duplicates the context, so the returned object stays usable after the state is closed in
        // Verify.
        var certificate = Marshal.ReadIntPtr(cert, IntPtr.Size);
        return certificate != IntPtr.Zero ? new(certificate) : null;
    }

    private static class NativeMethods
    {
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        internal static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

        [DllImport("wintrust.dll")]
        internal static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);

        [DllImport("wintrust.dll")]
        internal static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provider, uint signer, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);

        /// <summary>The chain's certificate at the given index, the signer's first.</summary>
        /// <returns>A CRYPT_PROVIDER_CERT, whose second field is the certificate's PCCERT_CONTEXT.</returns>
        [DllImport("wintrust.dll")]
        internal static extern nint WTHelperGetProvCertFromChain(nint signer, uint certificate);

        // The verify action id from the Windows SDK, {00AAC56B-CD44-11d0-8CC2-00C04FC295EE}.
        internal static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        // WINTRUST_FILE_INFO and WINTRUST_DATA.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct FileInfo
        {
            internal uint Size;
            internal nint FilePath;
            internal nint FileHandle;
            internal nint KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct TrustData
        {
            internal uint Size;
            internal nint PolicyCallbackData;
            internal nint SipClientData;
            internal uint UiChoice;
            internal uint RevocationChecks;
            internal uint UnionChoice;
            internal nint File;
            internal uint StateAction;
            internal nint StateData;
            internal nint UrlReference;
            internal uint ProviderFlags;
            internal uint UiContext;
            internal nint SignatureSettings;
        }

        /// <summary>
        /// WTD_UI_NONE, so verification never prompts.
        /// </summary>
        internal const uint UiNone = 2;
        internal const uint RevokeNone = 0;
        internal const uint ChoiceFile = 1;
        internal const uint StateActionVerify = 1;
        internal const uint StateActionClose = 2;
        /// <summary>
        /// WTD_REVOCATION_CHECK_NONE, which keeps the chain building offline.
        /// </summary>
        internal const uint RevocationCheckNone = 0x10;
    }
}
