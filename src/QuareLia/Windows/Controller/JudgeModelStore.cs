using System;
using System.IO;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Optional onboarding install for the local rewrite model. The app runs without it, so nothing
/// here is ever a liveness question.
/// </summary>
internal static class JudgeModelStore
{
    internal const string FileName = "model.gguf";

    /// <summary>User-writable root for app data. Overridable by an environment variable.</summary>
    internal static string InstallRoot
    {
        get
        {
            // An empty variable is treated as unset.
            var overridden = Environment.GetEnvironmentVariable("QUARELIA_JUDGE_ROOT");
            return string.IsNullOrEmpty(overridden) ? AppPaths.Combine("models", "judge") : overridden;
        }
    }

    /// <summary>An adopted file has the pinned size. SHA-256 proves content during `JudgeModelInstaller`.</summary>
    internal static string InstalledModelPath(string installRoot = null, JudgeModelPin pin = null)
    {
        pin ??= JudgeModelPin.Current;
        // Layout is Root/Version/model.gguf, so each pinned version has its own directory.
        var candidate = Path.Combine(installRoot ?? InstallRoot, pin.Version, FileName);
        try
        {
            var info = new FileInfo(candidate);
            // A size mismatch, such as a truncated copy, counts as not installed.
            return info.Exists && info.Length == pin.Bytes ? candidate : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The override, else the onboarding-installed copy, else the first existing dev path.</summary>
    internal static string ModelPath()
    {
        // The override is returned without any existence or size check.
        var overridden = Environment.GetEnvironmentVariable("QUARELIA_JUDGE_MODEL_PATH");
        if (!string.IsNullOrEmpty(overridden))
        {
            return overridden;
        }

        if (InstalledModelPath() is { } onboardingInstall)
        {
            return onboardingInstall;
        }

        // macOS-targeted assets are still useful for local development against the same GGUF.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up at most ten ancestors of the executable directory, stopping at the drive root.
        for (var depth = 0; depth < 10 && directory != null; depth++, directory = directory.Parent)
        {
            string[] candidates =
            [
                Path.Combine(
                    new[] { directory.FullName, "macos", "QuareLia", "Resources", "Judge", FileName }),
                Path.Combine(
                    new[] { directory.FullName, "QuareLia", "Resources", "Judge", FileName }),
            ];
            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Runs the full lookup, including the directory walk, on every read.
    /// </summary>
    internal static bool IsAvailable => ModelPath() != null;
}
