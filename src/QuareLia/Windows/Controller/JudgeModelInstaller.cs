/*
 * Installs the pinned local model into a versioned directory under the install root.
 * EnsureInstalledAsync checks the free space, clears stale staging trees, and then downloads or
 * copies the file into a fresh `.partial-` directory. It checks the file's size and then its
 * SHA-256 against the pin. Only then does it move the staging directory to `{root}/{version}` and
 * delete every other non-dot version directory. Failures reach the caller as InstallException,
 * with I/O and network errors classified by ModelInstaller.ClassifyFailure; caller cancellation
 * passes through unchanged.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using QuareLia.Windows.LLM;
using PIIMasker;
using static PIIMasker.ModelInstaller;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Optional playground rewrite install: the local model for custom edit instructions.
/// </summary>
internal sealed class JudgeModelInstaller(
    string installRoot,
    JudgeModelPin pin,
    Uri source,
    HttpClient client = null)
{
    /// <summary>
    /// Extra free space required beyond the model's own size. For the current pin that is
    /// 1,212,464,800 + 256,000,000 = 1,468,464,800 bytes.
    /// </summary>
    private const long SpaceMargin = 256_000_000L;
    private const int ChunkBytes = 1_048_576;
    /// <summary>
    /// Applies to each single read, not to the whole download.
    /// </summary>
    private static readonly TimeSpan StallLimit = TimeSpan.FromSeconds(30);

    internal bool IsInstalled => JudgeModelStore.InstalledModelPath(installRoot, pin) != null;

    /// <summary>
    /// Returns false when the pinned model is already present and force is off. Returns true only
    /// after a new copy has been published.
    /// </summary>
    internal async Task<bool> EnsureInstalledAsync(
        bool force, Action<double> onProgress, CancellationToken token)
    {
        if (!force && IsInstalled)
        {
            return false;
        }
        // A remote pin of 100 MB or less is refused before any disk work; local file sources skip
        // this check.
        if (pin.Bytes <= 100_000_000 && !source.IsFile)
        {
            throw new InstallException(
                FailureKind.StoreUnwritable, $"implausible size {pin.Bytes}", null);
        }

        EnsureDirectory(installRoot);
        RequireFreeSpace();
        // Sweeping before the new staging name is created keeps this run's own directory out of
        // the sweep.
        SweepPartials();

        // A GUID name lets concurrent or repeated installs each stage in their own directory.
        var staging = Path.Combine(installRoot, ".partial-" + Guid.NewGuid().ToString("N"));
        try
        {
            EnsureDirectory(staging);
            var file = Path.Combine(staging, JudgeModelStore.FileName);
            await DownloadAsync(file, onProgress, token).ConfigureAwait(false);

            var size = new FileInfo(file).Length;
            // The size is checked first because it is cheap; a truncated or padded download fails
            // here without being hashed.
            if (size != pin.Bytes)
            {
                throw new InstallException(
                    FailureKind.IntegrityMismatch, $"expected {pin.Bytes} bytes, got {size}", null);
            }
            var actual = await Sha256Async(file, token).ConfigureAwait(false);
            // HashData's output is lowercase hex; the comparison ignores case, so a pin written in
            // uppercase still matches.
            if (!string.Equals(actual, pin.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InstallException(
                    FailureKind.IntegrityMismatch, "expected " + pin.Sha256 + ", got " + actual, null);
            }

            // Publish only after bytes and hash match; adoption sees only a final tree.
            var final = Path.Combine(installRoot, pin.Version);
            try
            {
                // Directory.Move fails when the target already exists, so a leftover tree for this
                // version (a forced reinstall or a wrong-size file) is removed first.
                if (Directory.Exists(final))
                {
                    Directory.Delete(final, true);
                }
                Directory.Move(staging, final);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                throw Classified(error);
            }

            // Dot-directories are kept, so other installs' `.partial-` trees are not touched.
            RemoveOtherVersions(pin.Version);
            // Download progress is capped at 0.98, so 1.0 is reported only after publishing.
            onProgress.Invoke(1.0);
            DevelopmentDiagnostics.NoticeLineFor(
                "judge-install", "judge model installed version=" + pin.Version);
            return true;
        }
        finally
        {
            // After a successful move the staging path no longer exists, so this only cleans up
            // after a failure.
            TryDelete(staging);
        }
    }

    private static void EnsureDirectory(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw Classified(error);
        }
    }

    private void RequireFreeSpace()
    {
        try
        {
            // If the root cannot be determined, the space check is skipped.
            var root = Path.GetPathRoot(Path.GetFullPath(installRoot));
            if (string.IsNullOrEmpty(root))
            {
                return;
            }
            long free = new DriveInfo(root).AvailableFreeSpace;
            if (free < pin.Bytes + SpaceMargin)
            {
                throw new InstallException(FailureKind.NotEnoughSpace, $"{free} bytes free", null);
            }
        }
        catch (Exception error)
            when (error is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Unknown drive type; the write itself will surface the real error if space runs out.
        }
    }

    /// <summary>Deletes staging trees older than an hour; in-flight ones are recent or locked.</summary>
    private void SweepPartials()
    {
        try
        {
            foreach (var directory in new DirectoryInfo(installRoot)
                         .EnumerateDirectories(".partial-*"))
            {
                // Only trees whose last write is more than an hour old are removed.
                if (DateTime.UtcNow - directory.LastWriteTimeUtc > TimeSpan.FromHours(1))
                {
                    TryDelete(directory.FullName);
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>After publish the model root keeps only `{version}/model.gguf` and dot-directories.</summary>
    private void RemoveOtherVersions(string keeping)
    {
        try
        {
            foreach (var directory in new DirectoryInfo(installRoot).EnumerateDirectories())
            {
                // Every other non-dot directory is treated as an old version and deleted, whatever
                // its contents.
                if (!directory.Name.StartsWith('.') && directory.Name != keeping)
                {
                    TryDelete(directory.FullName);
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Deletion failures are swallowed; leftovers are removed by a later sweep or publish.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    // Hashed asynchronously in chunks, so a model of ~1.2 GB does not block the caller.
    private static async Task<string> Sha256Async(string file, CancellationToken token)
    {
        await using var stream = new FileStream(
            file, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkBytes, useAsync: true);
        var hash = await SHA256.HashDataAsync(stream, token).ConfigureAwait(false);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// Keeps the original exception as the inner one and its message as the detail.
    /// </summary>
    private static InstallException Classified(Exception error)
        => new(ModelInstaller.ClassifyFailure(error), error.Message, error);

    /// <summary>Streamed so progress is real.</summary>
    private async Task DownloadAsync(string destination, Action<double> onProgress, CancellationToken token)
    {
        try
        {
            if (source.IsFile)
            {
                // A local source is copied in one step, so progress jumps straight to 0.98.
                File.Copy(source.LocalPath, destination, overwrite: true);
                onProgress.Invoke(0.98);
                return;
            }

            // The injected client is used if one was given; otherwise the shared distribution
            // client is used. Reading headers only lets the body be streamed instead of buffered.
            using var response = await (client ?? MaskerFactory.DistributionClient)
                .GetAsync(source, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new InstallException(
                    FailureKind.Network, $"HTTP {(int)response.StatusCode}", null);
            }

            // A missing or non-positive Content-Length falls back to the pinned size, so the
            // progress fraction always has a positive denominator.
            var expected = response.Content.Headers.ContentLength ?? pin.Bytes;
            if (expected <= 0)
            {
                expected = pin.Bytes;
            }

            await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            await using var output = new FileStream(
                destination, FileMode.Create, FileAccess.Write, FileShare.None,
                ChunkBytes, useAsync: true);
            var buffer = new byte[ChunkBytes];
            long written = 0;
            // The linked source is cancelled either by the caller's token or by its own per-read
            // timer.
            using var stalled = CancellationTokenSource.CreateLinkedTokenSource(token);
            while (true)
            {
                // Per read, so it tracks the server rather than the transfer's length: a
                // legitimately slow network is not a stall, a silent one is.
                stalled.CancelAfter(StallLimit);
                int read;
                try
                {
                    read = await input.ReadAsync(buffer.AsMemory(), stalled.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    throw new InstallException(
                        FailureKind.Network, "the transfer stalled", null);
                }
                if (read == 0)
                {
                    break;
                }

                await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                written += read;
                // For example, 600,000,000 of 1,212,464,800 bytes gives about 0.49. A server
                // sending more than expected would pass 1.0, so the value is capped at 0.98.
                onProgress.Invoke(Math.Min(0.98, (double)written / Math.Max(expected, 1)));
            }
        }
        catch (Exception error) when (error is not InstallException and not OperationCanceledException)
        {
            throw Classified(error);
        }
    }
}
