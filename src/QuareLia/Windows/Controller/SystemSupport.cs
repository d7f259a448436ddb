using System.Reflection;

namespace QuareLia.Windows.Controller;

/// <summary>The Windows release this build needs, stamped at build time, and the one it runs on.</summary>
internal static class SystemSupport
{
    /// <summary>The <c>MINIMUM_WINDOWS_VERSION</c> build stamp, or null when the build sets no floor.</summary>
    internal static string? BuildFloor { get; } = typeof(SystemSupport).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(attribute => attribute.Key == "MINIMUM_WINDOWS_VERSION")?.Value is { Length: > 0 } floor ? floor : null;

    /// <summary>The running Windows release.</summary>
    internal static Version Running => Environment.OSVersion.Version;

    internal static string FloorRequirement(string floor) => $"Windows {floor} or later";

    internal static string VersionString(Version version) => $"Windows {version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
}
