using System.IO.Pipes;
using QuareLia.Windows.Controller;

namespace QuareLia.Windows;

/// <summary>
/// One app per user session and scheme: the first launch owns a named mutex and listens on a pipe;
/// a later launch hands its <c>quarelia://</c> argument to it and exits.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    private static readonly string Name = "QuareLia." + AppURLScheme.Current + "." + Environment.UserName;
    private readonly Mutex mutex;
    private readonly CancellationTokenSource stop = new();

    private SingleInstance(Mutex mutex) => this.mutex = mutex;

    /// <summary>The first instance's claim, or null when another instance already runs.</summary>
    internal static SingleInstance? TryClaim()
    {
        var mutex = new Mutex(initiallyOwned: true, @"Local\" + Name, out var created);
        if (created) return new SingleInstance(mutex);
        mutex.Dispose();
        return null;
    }

    /// <summary>The URL callback among the launch arguments, if any.</summary>
    internal static Uri? CallbackIn(string[] args) =>
        args.Select(arg => Uri.TryCreate(arg, UriKind.Absolute, out var uri) ? uri : null)
            .FirstOrDefault(uri => uri is not null && AppURLScheme.IsOurs(uri));

    /// <summary>Hands <paramref name="callback"/> to the running instance.</summary>
    internal static void Forward(Uri callback)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out);
            pipe.Connect(TimeSpan.FromSeconds(5));
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(callback.AbsoluteUri);
        }
        catch (Exception error) when (error is IOException or TimeoutException or UnauthorizedAccessException)
        {
            DevelopmentDiagnostics.ErrorLineFor("auth", "callback not handed to the running instance: " + error.GetType().Name);
        }
    }

    /// <summary>Receives the callbacks later launches hand over, each on the pipe's thread.</summary>
    internal void Listen(Action<Uri> received) => Task.Run(async () =>
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1);
                await pipe.WaitForConnectionAsync(stop.Token);
                using var reader = new StreamReader(pipe);
                if (await reader.ReadLineAsync(stop.Token) is { } line
                    && Uri.TryCreate(line, UriKind.Absolute, out var uri) && AppURLScheme.IsOurs(uri))
                {
                    received(uri);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException error)
            {
                DevelopmentDiagnostics.ErrorLineFor("auth", "callback pipe: " + error.Message);
            }
        }
    });

    public void Dispose()
    {
        stop.Cancel();
        mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
