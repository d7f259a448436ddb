namespace QuareLia.Windows.Controller;

using System.IO.Compression;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography.X509Certificates;

/// Checks a release package the way the installed updater would: the package file itself, the
/// code signature on QuareLia.exe, and the Windows floor the packaged build stamps on itself
/// against the floor its manifest offers.
internal static class ReleaseCheck
{
    /// Verifies the package into a scratch folder and checks the signature there; the folder
    /// is removed afterwards whatever the outcome.
    internal static IReadOnlyList<string> Problems(string package, int build, string? reference = null,
        string? installedManifest = null, Func<X509Certificate2, bool>? isRevoked = null)
    {
        // A fresh GUID per call keeps concurrent checks from sharing or clobbering one another's
        // extracted files.
        var staging = Path.Combine(Path.GetTempPath(), "quarelia-release-check-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The null argument is passed as it stands; its meaning is set by VerifyPackageFile.
            var extracted = AppUpdater.VerifyPackageFile(package, build, staging, installedManifest, null);
            // Without an explicit reference, the signature is checked against the QuareLia.exe
            // inside the extracted package itself.
            AppUpdater.VerifyCodeSignature(extracted, reference ?? Path.Combine(extracted, "QuareLia.exe"), isRevoked);
            return [];
        }
        catch (AppUpdater.UpdateException e)
        {
            // Only UpdateException becomes a reported problem; any other exception propagates, and
            // the finally block still removes the staging folder.
            return [e.Message];
        }
        finally
        {
            AppUpdater.TryDelete(staging);
        }
    }

    /// The assembly is copied out of the archive first, because the metadata reader needs a
    /// seekable stream.
    internal static IReadOnlyList<string> FloorProblems(string package, string manifestFloor)
    {
        string? stamped;
        try
        {
            using var archive = ZipFile.OpenRead(package);
            var entry = archive.GetEntry("lib/app/QuareLia.dll");
            // A package without the assembly is reported as a problem rather than treated as
            // having no floor.
            if (entry == null) { return ["the package carries no lib/app/QuareLia.dll"]; }
            using var body = new MemoryStream();
            using (var source = entry.Open()) { source.CopyTo(body); }
            // Rewind after copying, or PEReader would start reading at the end of the stream.
            body.Position = 0;
            stamped = StampedFloor(body);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or BadImageFormatException or UnauthorizedAccessException)
        {
            return ["the package's own Windows floor cannot be read: " + e.Message];
        }

        // An assembly that stamps no floor cannot contradict the manifest, so it yields no
        // problem.
        if (stamped == null) { return []; }
        var offered = AppUpdater.ParseFloor(manifestFloor);
        if (offered == null) { return ["the manifest's floor '" + manifestFloor + "' is not a Windows version"]; }
        // Missing parts default to 0, so a floor parsed as [10] becomes Version 10.0.0.
        var required = new Version(offered[0], offered.ElementAtOrDefault(1), offered.ElementAtOrDefault(2));
        // The check fails when the manifest offers the build to systems below the floor the
        // assembly enforces at startup.
        return AppUpdater.SystemMeets(stamped, required)
            ? []
            : ["the manifest offers the build to Windows " + manifestFloor
                + " and later, but it refuses to start below " + stamped];
    }

    internal static string? StampedFloor(Stream assembly)
    {
        // LeaveOpen hands the stream back to the caller, which owns and disposes it.
        using var pe = new PEReader(assembly, PEStreamOptions.LeaveOpen);
        var metadata = pe.GetMetadataReader();
        foreach (var handle in metadata.GetAssemblyDefinition().GetCustomAttributes())
        {
            var attribute = metadata.GetCustomAttribute(handle);
            if (!IsAssemblyMetadata(metadata, attribute.Constructor)) { continue; }
            var value = metadata.GetBlobReader(attribute.Value);
            // A custom attribute blob starts with the prolog 0x0001; AssemblyMetadataAttribute's
            // first constructor argument is the key and its second is the value.
            if (value.ReadUInt16() != 1 || value.ReadSerializedString() != "MINIMUM_WINDOWS_VERSION") { continue; }
            return value.ReadSerializedString();
        }
        return null;
    }

    private static bool IsAssemblyMetadata(MetadataReader metadata, EntityHandle constructor)
    {
        // The constructor of a type defined in this assembly is a MethodDefinition; one from a
        // referenced assembly is a MemberReference.
        var parent = constructor.Kind switch
        {
            HandleKind.MethodDefinition => (EntityHandle)metadata.GetMethodDefinition((MethodDefinitionHandle)constructor).GetDeclaringType(),
            HandleKind.MemberReference => metadata.GetMemberReference((MemberReferenceHandle)constructor).Parent,
            _ => default,
        };
        // Only a reference to System.Reflection.AssemblyMetadataAttribute counts; a same-named
        // type defined locally does not.
        return parent.Kind == HandleKind.TypeReference
            && metadata.GetTypeReference((TypeReferenceHandle)parent) is var reference
            && metadata.StringComparer.Equals(reference.Namespace, "System.Reflection")
            && metadata.StringComparer.Equals(reference.Name, "AssemblyMetadataAttribute");
    }

}
