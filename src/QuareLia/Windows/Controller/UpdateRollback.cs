using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The probation of an app update, kept in the update store for one install: the build on trial,
/// the package it came from, the preserved previous build to roll back to, whether it came up and
/// how often it has died since. A build that launches again after a run that did not die has
/// proved itself, and its probation ends. Builds that failed here are kept so they are not offered
/// again. Every read and write may throw <see cref="UpdateStore.UnavailableException"/>.
/// </summary>
internal sealed class UpdateRollback
{
    /// <summary>Deaths on probation after which the build is given up.</summary>
    internal const int FailureLimit = 3;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly InstallLayout layout;
    private readonly UpdateStore store;

    internal UpdateRollback(InstallLayout? layout = null, UpdateStore? store = null)
    {
        this.layout = layout ?? InstallLayout.Current;
        this.store = store ?? UpdateStore.Default;
    }

    internal enum LaunchOutcome
    {
        Proceed,
        RollBack,
    }

    /// <summary>One build on probation in the install at <see cref="App"/>.</summary>
    internal sealed record Probation(string App, int Build, string Version, string? Package, string? Payload,
        bool Launched = false, int Crashes = 0);

    /// <summary>A build that was rolled back or could not be applied, and the SHA-256 of its package.</summary>
    internal sealed record FailedBuild(int Build, string Version, string? Package);

    /// <summary>This install's probation, or null when none is recorded for it.</summary>
    internal Probation? Current => OwnProbation(store.Read(UpdateStore.ProbationKey));

    internal int? ProbationBuild => Current?.Build;

    /// <summary>The preserved previous build this install rolls back to.</summary>
    internal string? PayloadPath => Current?.Payload;

    internal bool IsPending => Current is not null;

    /// <summary>Whether this running build is the one on probation.</summary>
    internal bool IsProving(int runningBuild) => Current is { } probation && probation.Build == runningBuild;

    /// <summary>The build Velopack installed here, from the version in its manifest; null when there is none.</summary>
    internal int? InstalledBuild => AppUpdater.BuildOf(PackageManifest.Read(layout.InstalledManifest)?["version"]);

    /// <summary>Puts a build on probation before it is applied.</summary>
    internal void Arm(int build, string version, string package, string payload)
        => store.Write(UpdateStore.ProbationKey,
            JsonSerializer.SerializeToNode(new Probation(layout.AppDirectory, build, version, package, payload), Json));

    internal void ClearProbation() => store.UpdateIfChanged(all => OwnProbation(all[UpdateStore.ProbationKey]) is not null
        && all.Remove(UpdateStore.ProbationKey));

    /// <summary>Counts one more death of the build on probation; 0 when that build is not on probation here.</summary>
    internal int RecordProbationCrash(int build)
    {
        var crashes = 0;
        store.UpdateIfChanged(all =>
        {
            if (OwnProbation(all[UpdateStore.ProbationKey]) is not { } probation || probation.Build != build)
            {
                return false;
            }

            crashes = probation.Crashes + 1;
            all[UpdateStore.ProbationKey] = JsonSerializer.SerializeToNode(probation with { Crashes = crashes }, Json);
            return true;
        });
        return crashes;
    }

    /// <summary>Records a build that was rolled back, and ends its probation.</summary>
    internal void RecordFailure(int build, string version) => Record(UpdateStore.FailedBuildsKey, build, version);

    /// <summary>Records a build whose package could not be applied, and ends its probation.</summary>
    internal void RecordApplyFailure(int build, string version) => Record(UpdateStore.ApplyFailedKey, build, version);

    /// <summary>The failed build with this number as the (build, SHA-256) pair a re-check must not offer again.</summary>
    internal (int Build, string Sha256)? Withdrawn(int build)
        => FailedBuilds().LastOrDefault(failed => failed.Build == build) is { Package: { } package } failure
            ? (failure.Build, package)
            : null;

    /// <summary>How many distinct builds failed here, rolled back or not applied.</summary>
    internal int DistinctFailedBuilds => FailedBuilds().Select(failed => failed.Build).Distinct().Count();

    /// <summary>
    /// The launch's verdict on the running build. A build on probation that has died too often is
    /// rolled back; its first launch marks it as having come up; a later launch after a run that did
    /// not die ends its probation.
    /// </summary>
    internal LaunchOutcome ResolveAtLaunch(int runningBuild)
    {
        var outcome = LaunchOutcome.Proceed;
        store.UpdateIfChanged(all =>
        {
            if (OwnProbation(all[UpdateStore.ProbationKey]) is not { } probation || probation.Build != runningBuild)
            {
                return false;
            }

            if (probation.Crashes >= FailureLimit)
            {
                outcome = LaunchOutcome.RollBack;
                return false;
            }

            if (!probation.Launched)
            {
                all[UpdateStore.ProbationKey] = JsonSerializer.SerializeToNode(probation with { Launched = true }, Json);
                return true;
            }

            return probation.Crashes == 0 && all.Remove(UpdateStore.ProbationKey);
        });
        return outcome;
    }

    /// <summary>Copies a directory tree, creating the destination.</summary>
    internal static void CopyDirectory(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from))
        {
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
        }

        foreach (var directory in Directory.EnumerateDirectories(from))
        {
            CopyDirectory(directory, Path.Combine(to, Path.GetFileName(directory)));
        }
    }

    /// <summary>Deletes a preserved payload, waiting up to ten seconds for processes running from it to let go.</summary>
    internal static void DiscardWhenReleased(string path)
    {
        for (var attempt = 0; attempt < 40 && Directory.Exists(path); attempt++)
        {
            AppUpdater.TryDelete(path);
            if (Directory.Exists(path))
            {
                Thread.Sleep(250);
            }
        }
    }

    private void Record(string key, int build, string version) => store.Update(all =>
    {
        var probation = OwnProbation(all[UpdateStore.ProbationKey]) is { } own && own.Build == build ? own : null;
        if (all[key] is not JsonArray failed)
        {
            failed = [];
            all[key] = failed;
        }

        failed.Add(JsonSerializer.SerializeToNode(new FailedBuild(build, version, probation?.Package), Json));
        if (probation is not null)
        {
            all.Remove(UpdateStore.ProbationKey);
        }
    });

    private IEnumerable<FailedBuild> FailedBuilds()
        => new[] { UpdateStore.FailedBuildsKey, UpdateStore.ApplyFailedKey }
            .SelectMany(key => store.Read(key) as JsonArray ?? [])
            .Select(node => Read<FailedBuild>(node))
            .OfType<FailedBuild>();

    /// <summary>The probation record if it belongs to this install.</summary>
    private Probation? OwnProbation(JsonNode? node)
        => Read<Probation>(node) is { } probation && InstallLayout.SamePath(probation.App, layout.AppDirectory)
            ? probation
            : null;

    private static T? Read<T>(JsonNode? node) where T : class
    {
        try
        {
            return node?.Deserialize<T>(Json);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or NotSupportedException)
        {
            // A malformed record reads as none, as a corrupt store file does.
            return null;
        }
    }
}
