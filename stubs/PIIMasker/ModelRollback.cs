// Stands in for the maker's PIIMasker library (not in the repository, served by no registry):
// probation of a newly installed model and the way back to the version before it.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PIIMasker;

/// <summary>String records the rollback keeps between launches (the app's update store).</summary>
public interface IRollbackStore
{
    string? Read(string key);

    /// <summary>Writes <paramref name="value"/>, or removes the record when it is null.</summary>
    void Write(string key, string? value);
}

/// <summary>
/// A model installed over another one is on probation until a probe of it passes. A failed probe,
/// or a second launch that finds the probation still open (the app died while proving it), rolls
/// back: the previous version is promoted again, the new one is deleted and its version refused
/// until the blocklist is cleared.
/// </summary>
public sealed class ModelRollback
{
    public enum LaunchOutcome { Proceed, RolledBack }

    public enum Verdict { Passed, RolledBack }

    /// <summary>The store keys of the probation record and of the refused versions.</summary>
    public sealed record SettingsKeys(string Probation, string FailedVersions)
    {
        public static SettingsKeys Default { get; } = new("modelUpdate.probation", "modelUpdate.failedVersions");
    }

    private sealed record Probation(string Version, string? Previous, bool Launched);

    private readonly string root;
    private readonly IRollbackStore store;
    private readonly SettingsKeys keys;

    public ModelRollback(string root, IRollbackStore store, SettingsKeys keys)
    {
        this.root = root;
        this.store = store;
        this.keys = keys;
    }

    public bool IsPending => store.Read(keys.Probation) is not null;

    /// <summary>Versions a probe rejected on this PC.</summary>
    public IReadOnlySet<string> BlockedVersions =>
        store.Read(keys.FailedVersions) is { } list
            ? (JsonSerializer.Deserialize<string[]>(list) ?? []).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);

    public void ClearBlocklist() => store.Write(keys.FailedVersions, null);

    /// <summary>Puts <paramref name="version"/> on probation, with <paramref name="previous"/>
    /// as the version to go back to.</summary>
    public void Arm(string version, string? previous) =>
        Save(new Probation(version, previous, Launched: false));

    /// <summary>Probes the model on probation: a pass ends the probation, a failure (or a probe
    /// that throws) rolls back. Cancellation leaves the probation open.</summary>
    public async Task<Verdict> VerifyAsync(
        Func<string, CancellationToken, Task<ModelProbeResult>> probe, CancellationToken token)
    {
        if (Load() is not { } probation)
            return Verdict.Passed;
        bool passed;
        try
        {
            passed = (await probe(Path.Combine(root, probation.Version), token).ConfigureAwait(false)).Passed;
        }
        catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
        {
            passed = false;
        }
        if (passed)
        {
            store.Write(keys.Probation, null);
            return Verdict.Passed;
        }
        RollBack(probation);
        return Verdict.RolledBack;
    }

    /// <summary>At launch: an open probation that a previous launch already saw open rolls back;
    /// otherwise this launch is noted and the probe is left to finish it.</summary>
    public LaunchOutcome ResolveAtLaunch()
    {
        if (Load() is not { } probation)
            return LaunchOutcome.Proceed;
        if (!probation.Launched)
        {
            Save(probation with { Launched = true });
            return LaunchOutcome.Proceed;
        }
        RollBack(probation);
        return LaunchOutcome.RolledBack;
    }

    private void RollBack(Probation probation)
    {
        var blocked = BlockedVersions.Append(probation.Version).Distinct().Order(StringComparer.Ordinal).ToArray();
        store.Write(keys.FailedVersions, JsonSerializer.Serialize(blocked));
        var previous = probation.Previous is { } version && ModelInstaller.IsCompleteModelDir(Path.Combine(root, version))
            ? version : null;
        ModelStore.Promote(root, previous);
        var rejected = Path.Combine(root, probation.Version);
        if (probation.Version != previous && Directory.Exists(rejected))
            try { Directory.Delete(rejected, true); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        store.Write(keys.Probation, null);
    }

    private Probation? Load()
    {
        if (store.Read(keys.Probation) is not { } text)
            return null;
        try
        {
            var node = JsonNode.Parse(text);
            var version = node?["version"]?.GetValue<string>();
            // An unreadable record is not a version to go back from; it counts as no probation.
            return string.IsNullOrEmpty(version) ? null
                : new Probation(version, node!["previous"]?.GetValue<string>(), node["launched"]?.GetValue<bool>() ?? false);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    private void Save(Probation probation) => store.Write(keys.Probation, new JsonObject
    {
        ["version"] = probation.Version,
        ["previous"] = probation.Previous,
        ["launched"] = probation.Launched,
    }.ToJsonString());
}
