using System.Runtime.CompilerServices;
using QuareLia.Stubs.Backend;
using QuareLia.Windows.Controller;

namespace QuareLia.Tests;

/// <summary>
/// One stand-in server (stubs/Backend) on a free loopback port for the whole test assembly,
/// started before any test runs: <c>BackendConfig.Current</c> reads REST_API_BASE_URL,
/// WEB_APP_BASE_URL and WINDOWS_MANIFEST_URL once per process. The app's data root (under
/// XDG_DATA_HOME on Linux) goes to a folder of this run, so no test reads or leaves state in the
/// user's profile.
/// </summary>
internal static class TestBackend
{
    /// <summary>This run's folder: the data root and the manifest origin live under it.</summary>
    internal static string Folder { get; } = Path.Combine(Path.GetTempPath(), "quarelia-tests-" + Guid.NewGuid().ToString("N"));

    internal static BackendStub Stub { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Start()
    {
        var manifest = Directory.CreateDirectory(Path.Combine(Folder, "manifest")).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Folder, "data")).FullName);
        Stub = BackendStub.StartAsync(0, manifest).GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("REST_API_BASE_URL", Stub.RestApiUri.AbsoluteUri);
        Environment.SetEnvironmentVariable("WEB_APP_BASE_URL", Stub.WebAppUri.AbsoluteUri);
        Environment.SetEnvironmentVariable("WINDOWS_MANIFEST_URL", Stub.ManifestUri.AbsoluteUri);
        // Read now, so a test that points the variables elsewhere later can't change what the app sees.
        _ = BackendConfig.Current;
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Folder, true); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        };
    }
}
