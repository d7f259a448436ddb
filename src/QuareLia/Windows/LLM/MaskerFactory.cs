using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Diagnostics;
using Microsoft.ML.OnnxRuntime;
using PIIMasker;
using QuareLia.Windows.Controller;

namespace QuareLia.Windows.LLM;

/// <summary>Builds Layer 1 (the privacy filter) from the installed model.
/// If the model is absent, Layer 1 declines (`null`). Underlying GLiNER
/// tensor detail lives inside <see cref="PIIMasker"/>.</summary>
static class MaskerFactory
{
    internal static void EnableHardwareInference() => hardwareInferenceEnabled = true;
    // Cold first masking batches can take several seconds. The absolute floor
    // prevents that one-time tokenizer/session/tensor work from falling back
    // to bytes.
    internal static readonly TimeSpan MaskTimeout = TimeSpan.FromSeconds(8);
    private static bool hardwareInferenceEnabled;

    /// <summary>One process-wide filter for every masking caller, following
    /// the installed model's generation.</summary>
    private static readonly Lazy<FollowingPrivacyFilter> following = new(() =>
        new FollowingPrivacyFilter(
            FindModelDirectory,
            () => ModelStore.Generation,
            directory => Filter(directory, PinFor(directory), MaskerConfig.Default),
            () => ModelInstall.Shared.IsProving));

    /// <summary>Install root from which <see cref="ModelStore"/> promotes
    /// the installed model: the environment override, else the app's
    /// models folder.</summary>
    internal static string InstallRoot =>
        Environment.GetEnvironmentVariable("QUARELIA_MODEL_ROOT")
        is { Length: > 0 } rootOverride ? rootOverride :
        AppPaths.Combine("models", "gliner");

    /// <summary>Where <see cref="FindModelDirectory"/> looks for an installed
    /// model: beside the executable, then the environment override (its
    /// <c>current</c> link, the pinned version's directory, or the root
    /// itself), then the checkout's resources folder in each parent
    /// directory.</summary>
    private static IReadOnlyList<string> FallbackSearchPaths()
    {
        // Search order matters: the first path that holds a model wins, so the copy beside the
        // executable takes precedence over the environment override and the checkout folders.
        List<string> paths = [Path.Combine(AppContext.BaseDirectory, "GLiNER")];
        if (Environment.GetEnvironmentVariable("QUARELIA_MODEL_ROOT")
            is { Length: > 0 } rootOverride)
        {
            paths.Add(Path.Combine(rootOverride, "current"));
            paths.Add(Path.Combine(rootOverride, PIIMasker.ModelPin.Current.Version));
            paths.Add(rootOverride);
        }
        string[] checkoutProducts = ["macos", "QuareLia", "Resources", "GLiNER"];
        // Walking up through every parent lets a build run from any depth under a checkout still
        // find that checkout's bundled model.
        for (DirectoryInfo? directory = new(AppContext.BaseDirectory);
             directory is not null;
             directory = directory.Parent)
            paths.Add(Path.Combine(
                [directory.FullName, .. checkoutProducts]));
        return paths;
    }

    internal static void Bootstrap()
    {
        // isConfigured is a plain static flag with no lock, so two threads calling at once may
        // both configure the store.
        if (isConfigured)
            return;
        isConfigured = true;
        ModelStore.Configure(InstallRoot, FallbackSearchPaths());
    }

    internal static void Reconfigure()
    {
        // Clearing the flag before Bootstrap forces ModelStore to be configured again, for example
        // after the environment override changes.
        isConfigured = false;
        Bootstrap();
    }

    private static bool isConfigured;

    /// <summary>The app's own release manifest entry, pointed at the
    /// configured model base URI. Null when no model base URI is
    /// configured.</summary>
    internal static ModelPin? DistributionPin
    {
        get
        {
            Uri? modelBase = BackendConfig.Current.ModelBaseUri;
            if (modelBase is null)
                return null;
            ModelPin pin = ModelPin.Current;
            // Example: version 1.2 with a hash beginning abcdef012345... resolves to
            // gliner-pii-1.2-abcdef012345.tar.gz under the model base URI.
            return pin.WithSourceUri(new Uri(modelBase, ArchiveName(pin)));
        }
    }
    /// <summary>HTTP client for fetching the model archive.</summary>
    internal static HttpClient DistributionClient { get; } =
        DistAccess.CreateClient();

    /// <summary>
    /// Only the first 12 hex characters of the archive hash go into the name; this throws if the
    /// hash is shorter than that.
    /// </summary>
    internal static string ArchiveName(ModelPin pin) =>
        $"gliner-pii-{pin.Version}-{pin.ArchiveSha256[..12]}.tar.gz";

    /// <summary>Masker logging: notices go to the model-install channel,
    /// traces to the privacy channel when debug logging is on.</summary>
    internal static MaskerLogging Logging => new()
    {
        Diagnostic = message =>
            DevelopmentDiagnostics.NoticeLineFor("model-install", message),
        Trace = DebugLog.IsEnabled
            ? message => DevelopmentDiagnostics.DebugText("privacy", message)
            : null,
    };

    /// <summary>The known pin whose version names the directory, else the
    /// current pin.</summary>
    internal static ModelPin PinFor(string directory)
    {
        // Trimming the trailing separator first makes "…/1.2/" give "1.2" rather than an empty
        // file name.
        string version = Path.GetFileName(Path.TrimEndingDirectorySeparator(directory));
        // A directory name that matches no known pin, such as "current", falls back to the current
        // pin.
        return ModelPin.Known.FirstOrDefault(pin => pin.Version == version) ?? ModelPin.Current;
    }

    /// <summary>The shared, model-following privacy filter.</summary>
    internal static FollowingPrivacyFilter Following => following.Value;

    /// <summary>Layer 1 on the installed model, or null when no model is
    /// installed.</summary>
    internal static IPrivacyFilter? Create()
    {
        Bootstrap();
        string? directory = ModelStore.ResolvedModelDirectory();
        // With no resolved directory this still calls Create, which logs the missing model and
        // returns null.
        return directory is null
            ? Create(ModelPin.Current, MaskerConfig.Default)
            : Create(PinFor(directory), MaskerConfig.Default);
    }

    /// <param name="pin">The manifest entry for the artifact this process
    /// trusts.</param>
    internal static IPrivacyFilter? Create(ModelPin pin, MaskerConfig config)
    {
        ArgumentNullException.ThrowIfNull(pin);
        ArgumentNullException.ThrowIfNull(config);
        Bootstrap();
        string? directory = ModelStore.ResolvedModelDirectory();
        if (directory is null)
        {
            DevelopmentDiagnostics.ErrorLineFor("model-install", $"model {pin.Version} missing");
            return null;
        }

        return Filter(directory, pin, config);
    }

    private static PrivacyFilter Filter(
        string directory, ModelPin pin, MaskerConfig config)
    {
        // Without hardware inference enabled, the GPU check is skipped entirely and the filter
        // runs on the default loader.
        if (!hardwareInferenceEnabled)
            // Masking happens in tens of milliseconds; the bound only guards
            // against a hung native session.
            return new PrivacyFilter(directory, pin, config, Logging, MaskTimeout);

        // A null verdict means the check has no answer yet, and UsesHardware treats that the same
        // as a disagreement.
        bool? gpu = PrivacyGpuCheck.Verdict(directory, ModelStore.Generation);
        DevelopmentDiagnostics.NoticeLineFor(
            "model-install", PrivacyGpuCheck.Decision(gpu));
        // Only an explicit agreement from the GPU check switches on hardware inference; false and
        // null both stay on the CPU.
        if (!UsesHardware(enabled: true, gpu))
            return new PrivacyFilter(directory, pin, config, Logging, MaskTimeout);

        // Hardware inference can sum floating point differently from the CPU
        // and flip a token sitting between a label's cutoffs; the CPU loader
        // serves as the authoritative redo when a check fails.
        return new PrivacyFilter(
            directory, pin, config, Logging, MaskTimeout,
            path => LocalInferenceRuntime.Load(path, LocalInferenceRuntime.Preference.PreferGpu),
            path => LocalInferenceRuntime.Load(path, LocalInferenceRuntime.Preference.Cpu),
            checkLength: 128,
            maskOnLabelsOnly: true);
    }

    /// <summary>Hardware inference only when enabled and the GPU check
    /// agreed.</summary>
    internal static bool UsesHardware(bool enabled, bool? gpuAgrees) =>
        enabled && gpuAgrees == true;

    internal static void StartGpuCheck()
    {
        if (!hardwareInferenceEnabled)
            return;
        // Both probe filters get a 30 second bound rather than MaskTimeout, because the comparison
        // includes cold session loads on both paths.
        PrivacyGpuCheck.Start(
            FindModelDirectory(),
            ModelStore.Generation,
            directory => new PrivacyFilter(
                directory, PinFor(directory), MaskerConfig.Default, Logging,
                TimeSpan.FromSeconds(30)),
            directory => new PrivacyFilter(
                directory, PinFor(directory), MaskerConfig.Default, Logging,
                TimeSpan.FromSeconds(30), LocalInferenceRuntime.LoadOnGpu));
    }

    /// <summary>The app-owned installed model directory, or null when none
    /// resolves.</summary>
    internal static string? FindModelDirectory()
    {
        Bootstrap();
        return ModelStore.ResolvedModelDirectory();
    }

    /// <summary>Install-root-relative rollback over the app's own store
    /// keys.</summary>
    internal static ModelRollback Rollback(
        string? installRoot = null, UpdateStore? store = null) =>
        new(installRoot ?? InstallRoot,
            new UpdateStore.ModelRecords(store ?? UpdateStore.Default),
            UpdateStore.ModelRecords.Keys);

    /// <summary>Probes a model directory — the promoted install, a harness
    /// directory, or a staged update. Failure means the caller cannot
    /// promote it.</summary>
    internal static async Task<ModelProbeResult> ProbeAsync(
        string directory, CancellationToken cancellationToken)
    {
        // The forced failure returns a result naming email, phone and address so callers can
        // exercise their rejection path without a broken model.
        if (TestOverrides.Flag("test.modelProbeFails"))
        {
            DevelopmentDiagnostics.NoticeLineFor(
                "model-install", "privacy: probe told to fail (test override)");
            return new ModelProbeResult(true, [],
                ["email", "phone", "address"]);
        }

        // Each probe builds its own filter, so a staged model is tested apart from the shared
        // following filter, and it is disposed whether or not the probe throws.
        PrivacyFilter? candidate = Filter(
            directory, PinFor(directory), MaskerConfig.Default);
        try
        {
            return await candidate.ProbeAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            candidate?.Dispose();
        }
    }

    /// <summary>Filesystem-existence test for surfaces that render
    /// model-dependent rows before any load proof has run. Authority never
    /// rests on it: <see cref="Create()"/> proves again at the use
    /// site.</summary>
    internal static bool IsInstalledToRoot(string? installRoot = null)
    {
        // This only checks files on disk: a directory that passes here can still fail to load.
        string? resolved = ModelStore.ResolvePromoted(installRoot ?? InstallRoot);
        return resolved is not null && ModelInstaller.IsCompleteModelDir(resolved);
    }
}
