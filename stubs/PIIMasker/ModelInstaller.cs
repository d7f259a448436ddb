// Stands in for the maker's PIIMasker library (not in the repository, served by no registry):
// fetches the pinned model archive (gliner-pii-<version>-<sha12>.tar.gz), checks its size and
// SHA-256, unpacks it into <root>/<version> and promotes it.
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace PIIMasker;

public sealed class ModelInstaller
{
    public enum FailureKind
    {
        Offline,
        Network,
        IntegrityMismatch,
        Corrupted,
        Misconfigured,
        NotEnoughSpace,
        StoreUnwritable,
    }

    public sealed class InstallException(FailureKind kind, string message, Exception? inner)
        : Exception(message, inner)
    {
        public FailureKind Kind { get; } = kind;
    }

    /// <summary>What the installer is doing, reported as it goes.</summary>
    public abstract record Progress
    {
        public sealed record Checking : Progress;

        /// <summary><see cref="Fraction"/> of the archive fetched, 0 to 1.</summary>
        public sealed record Downloading(double Fraction) : Progress;

        public sealed record Verifying : Progress;

        public sealed record Installing : Progress;

        public sealed record Installed : Progress;

        public sealed record UpToDate : Progress;
    }

    /// <summary>Whether this pass installed the pin, and the model directory in use after it.</summary>
    public sealed record Outcome(bool Installed, string? Directory);

    private const int ChunkBytes = 1_048_576;
    private readonly string root;
    private readonly ModelPin pin;
    private readonly HttpClient client;

    public ModelInstaller(string root, ModelPin pin, HttpClient client)
    {
        this.root = root;
        this.pin = pin;
        this.client = client;
    }

    /// <summary>The promoted model directory of this root, or null.</summary>
    public string? CurrentModelDir => ModelStore.ResolvePromoted(root);

    /// <summary>The version of the promoted model (its directory's name), or null.</summary>
    public string? InstalledVersion() =>
        CurrentModelDir is { } directory && IsCompleteModelDir(directory) ? Path.GetFileName(directory) : null;

    /// <summary>Installs the pin unless it is already in use (or refused on this PC), when
    /// <paramref name="force"/> is false. The previously promoted version is kept, so a rollback
    /// can go back to it; older ones are removed.</summary>
    public async Task<Outcome> EnsureLatestAsync(
        bool force, IReadOnlySet<string> blocked, Action<Progress> progress, CancellationToken token)
    {
        progress(new Progress.Checking());
        var previous = InstalledVersion();
        if (!force && (previous == pin.Version || blocked.Contains(pin.Version)))
        {
            progress(new Progress.UpToDate());
            return new Outcome(false, CurrentModelDir);
        }
        if (pin.SourceUri is not { } source)
            throw new InstallException(FailureKind.Misconfigured, $"model {pin.Version} has no source", null);

        var staging = Path.Combine(root, ".partial-" + Guid.NewGuid().ToString("N"));
        var archive = staging + ".tar.gz";
        try
        {
            Directory.CreateDirectory(root);
            RequireFreeSpace();
            await DownloadAsync(source, archive, progress, token).ConfigureAwait(false);

            progress(new Progress.Verifying());
            var size = new FileInfo(archive).Length;
            if (pin.Bytes > 0 && size != pin.Bytes)
                throw new InstallException(FailureKind.IntegrityMismatch, $"expected {pin.Bytes} bytes, got {size}", null);
            string actual;
            await using (var stream = File.OpenRead(archive))
                actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, token).ConfigureAwait(false));
            if (!string.Equals(actual, pin.ArchiveSha256, StringComparison.OrdinalIgnoreCase))
                throw new InstallException(FailureKind.IntegrityMismatch, $"expected {pin.ArchiveSha256}, got {actual}", null);

            progress(new Progress.Installing());
            Directory.CreateDirectory(staging);
            await using (var stream = File.OpenRead(archive))
            await using (var unzipped = new GZipStream(stream, CompressionMode.Decompress))
                await TarFile.ExtractToDirectoryAsync(unzipped, staging, overwriteFiles: true, token).ConfigureAwait(false);
            var manifest = ModelManifest.Read(staging);
            if (manifest.Version != pin.Version || !manifest.FilesPresent(staging))
                throw new InstallException(FailureKind.Corrupted, $"the archive does not hold model {pin.Version} whole", null);

            var final = Path.Combine(root, pin.Version);
            if (Directory.Exists(final))
                Directory.Delete(final, true);
            Directory.Move(staging, final);
            ModelStore.Promote(root, pin.Version);
            RemoveOtherVersions(keep: [pin.Version, previous]);
            progress(new Progress.Installed());
            return new Outcome(true, final);
        }
        catch (Exception error) when (error is not InstallException and not OperationCanceledException)
        {
            throw new InstallException(ClassifyFailure(error), error.Message, error);
        }
        finally
        {
            TryDelete(archive);
            if (Directory.Exists(staging))
                try { Directory.Delete(staging, true); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The install failure a thrown error stands for.</summary>
    public static FailureKind ClassifyFailure(Exception error) => error switch
    {
        InstallException install => install.Kind,
        HttpRequestException { InnerException: SocketException socket }
            when socket.SocketErrorCode is SocketError.HostNotFound or SocketError.NetworkUnreachable
                or SocketError.NetworkDown or SocketError.HostUnreachable or SocketError.TryAgain => FailureKind.Offline,
        HttpRequestException or TimeoutException or TaskCanceledException => FailureKind.Network,
        InvalidDataException => FailureKind.Corrupted,
        // ERROR_DISK_FULL, ERROR_HANDLE_DISK_FULL on Windows; ENOSPC elsewhere.
        IOException io when (io.HResult & 0xFFFF) is 0x70 or 0x27 || io.HResult == 28 => FailureKind.NotEnoughSpace,
        IOException or UnauthorizedAccessException => FailureKind.StoreUnwritable,
        _ => FailureKind.Network,
    };

    /// <summary>True when <paramref name="directory"/> holds a readable manifest and every file it
    /// lists, at its listed size.</summary>
    public static bool IsCompleteModelDir(string directory)
    {
        try
        {
            return ModelManifest.Read(directory).FilesPresent(directory);
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Room for the archive and its unpacked copy.</summary>
    private void RequireFreeSpace()
    {
        long free;
        try
        {
            var drive = Path.GetPathRoot(Path.GetFullPath(root));
            if (string.IsNullOrEmpty(drive))
                return;
            free = new DriveInfo(drive).AvailableFreeSpace;
        }
        catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // An unknown drive: the write itself reports a full disk.
            return;
        }
        if (free < 2 * pin.Bytes)
            throw new InstallException(FailureKind.NotEnoughSpace, $"{free} bytes free", null);
    }

    private async Task DownloadAsync(Uri source, string destination, Action<Progress> progress, CancellationToken token)
    {
        progress(new Progress.Downloading(0));
        if (source.IsFile)
        {
            File.Copy(source.LocalPath, destination, overwrite: true);
            progress(new Progress.Downloading(1));
            return;
        }
        using var response = await client.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InstallException(FailureKind.Network, $"HTTP {(int)response.StatusCode} for {source}", null);
        var expected = response.Content.Headers.ContentLength ?? pin.Bytes;
        await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, ChunkBytes, useAsync: true);
        var buffer = new byte[ChunkBytes];
        long written = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            written += read;
            progress(new Progress.Downloading(Math.Min(1, (double)written / Math.Max(expected, 1))));
        }
    }

    /// <summary>Removes version directories other than <paramref name="keep"/>; dot-names (other
    /// installs' staging) stay.</summary>
    private void RemoveOtherVersions(string?[] keep)
    {
        foreach (var directory in new DirectoryInfo(root).EnumerateDirectories())
            if (!directory.Name.StartsWith('.') && !keep.Contains(directory.Name))
                try { directory.Delete(true); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
