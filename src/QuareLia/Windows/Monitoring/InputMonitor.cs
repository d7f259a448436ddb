using System.Collections.Concurrent;
using System.Diagnostics;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// The platform monitor: it owns the accessibility reader over UI Automation and the one thread
/// every read and write of another app's field runs on. Between requests it reads the focused field
/// every <see cref="ObservationPolicy.Interval"/> and publishes the newest sample; writes, copies
/// and fresh reads are queued to the same thread, so a write never races a read.
/// </summary>
internal sealed class InputMonitor : IWritingContextSource, IDisposable
{
    private readonly UiaAccessibilitySource source = new();
    private readonly AccessibilityReader reader;
    private readonly BlockingCollection<Action> work = new();
    private readonly CancellationTokenSource stopping = new();
    private readonly Thread thread;
    private readonly NativeCanvasDraftReader nativeReader;
    private long generation;
    private volatile bool paused;
    private volatile ObservationSample? latest;
    private volatile ObservationSample? shortcutCandidate;
    private NativeCanvasReadOrigin? requestedOrigin;
    private bool disposed;

    /// <summary>A draft was read natively from a canvas editor and published; raised on the monitor thread.</summary>
    internal event Action? NativeDraftObserved;

    /// <param name="shouldRead">Which fields are read at all; the allowed applications by default.</param>
    internal InputMonitor(Func<AppIdentity, AccessibilityFieldSignals, bool>? shouldRead = null)
    {
        reader = new AccessibilityReader(source, HostInputAdapterRegistry.Composition,
            shouldRead ?? ((application, _) => AppAllowlist.IsAllowed(application.Id)),
            AppContextRegistry.HasProvider, WindowScreen.OnScreen);
        nativeReader = new NativeCanvasDraftReader(reader, () => NativeDraftObserved?.Invoke());
        thread = new Thread(Run) { IsBackground = true, Name = "InputMonitor" };
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
    }

    /// <summary>The application and window class of every focused field, raised on the monitor thread before the read gate.</summary>
    internal event Action<AppIdentity, string>? Identified
    {
        add => source.Identified += value;
        remove => source.Identified -= value;
    }

    /// <summary>The newest sample; null before the first read and while paused.</summary>
    internal ObservationSample? Latest => latest;

    /// <summary>
    /// The newest sample that had a writing context, kept across invalidations, so a shortcut can
    /// be judged while the read after it is still on its way.
    /// </summary>
    internal ObservationSample? ShortcutCandidate => shortcutCandidate;

    /// <summary>Bumped by every invalidation; a sample of an older generation is stale.</summary>
    internal long Generation => Interlocked.Read(ref generation);

    /// <summary>What was read no longer stands: the next sample is a fresh read, or none while paused.</summary>
    internal void Invalidate(bool paused)
    {
        Interlocked.Increment(ref generation);
        this.paused = paused;
        if (paused) latest = null;
        // The next read starts now rather than at the next tick.
        if (!disposed && work.Count == 0) Queue(() => { });
    }

    /// <summary>A fresh read of the focused field's writing context.</summary>
    public Task<WritingContext?> ReadAsync(CancellationToken token) => Run(() => reader.Read().Context, token);

    /// <summary>
    /// A read the field has stopped changing under, with the window's conversation when a reply is
    /// waiting on it. Cancelled when the field never settled within the policy's patience.
    /// </summary>
    internal Task<WritingContext?> ReadSettledAsync(CancellationToken token, bool replyWaiting) => Run(() =>
    {
        var started = Stopwatch.GetTimestamp();
        var observation = ObservationPolicy.ReadSettled(replyWaiting ? reader.ReadWithWindowContext : reader.Read,
            Thread.Sleep, () => Stopwatch.GetElapsedTime(started), token);
        if (observation.Category == ObservationPolicy.ChangedWhileRead)
            throw new OperationCanceledException("The field did not settle.");
        return observation.Context;
    }, token);

    internal Task<EditOutcome> ApplyAsync(ParagraphEdit edit, CancellationToken token) =>
        Write(() => HostInputAdapterRegistry.Apply(reader, reader.ReadForWrite(), edit, token), token);

    internal Task<EditOutcome> ApplyAsync(CompletionEdit edit, CancellationToken token) =>
        Write(() => HostInputAdapterRegistry.Apply(reader, reader.ReadForWrite(), edit, token), token);

    internal Task<EditOutcome> ApplyAsync(RephraseEdit edit, CancellationToken token) =>
        Write(() => HostInputAdapterRegistry.Apply(reader, reader.ReadForWrite(), edit, token), token);

    internal Task<EditOutcome> ApplyAsync(ProactiveEdit edit, CancellationToken token) =>
        Write(() => HostInputAdapterRegistry.Apply(reader, reader.ReadForWrite(), edit, token), token);

    internal Task<EditOutcome> ApplyAsync(RephraseSelectionEdit edit, CancellationToken token) =>
        Write(() => SelectionPaste.Apply(reader, edit, token), token);

    /// <summary>The selection's plain text, copied through the host and the user's clipboard given back.</summary>
    internal Task<string?> CopySelectionAsync(CancellationToken token) =>
        Write(() => SelectionPaste.Copy(new SynthesizedKeys(), new Win32Clipboard(), Thread.Sleep), token);

    /// <summary>The selection with every flavour the host's copy carried.</summary>
    internal Task<CopiedSelection?> CopySelectionWithFlavoursAsync(CancellationToken token) =>
        Write(() => SelectionPaste.CopyWithFlavours(new SynthesizedKeys(), new Win32Clipboard(), Thread.Sleep), token);

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        stopping.Cancel();
        work.CompleteAdding();
        // A read still stuck in another app keeps the reader it is using.
        if (!thread.Join(TimeSpan.FromSeconds(2))) return;
        reader.Dispose();
        stopping.Dispose();
    }

    /// <summary>A write holds the app's one clipboard transaction while it runs.</summary>
    private Task<T> Write<T>(Func<T> body, CancellationToken token) => Run(() =>
    {
        using var lease = NativeClipboardOperationCoordinator.Shared.Enter(token);
        return body();
    }, token);

    /// <summary>Runs <paramref name="body"/> on the monitor thread; a token cancelled first skips it.</summary>
    private Task<T> Run<T>(Func<T> body, CancellationToken token)
    {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!Queue(() =>
            {
                if (token.IsCancellationRequested)
                {
                    result.TrySetCanceled(token);
                    return;
                }
                try { result.TrySetResult(body()); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { result.TrySetCanceled(token); }
                catch (Exception error) { result.TrySetException(error); }
            }))
            result.TrySetException(new ObjectDisposedException(nameof(InputMonitor)));
        return result.Task;
    }

    private bool Queue(Action action)
    {
        try { return work.TryAdd(action); }
        catch (InvalidOperationException) { return false; }
    }

    private void Run()
    {
        var interval = (int)ObservationPolicy.Interval.TotalMilliseconds;
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                // Queued work runs first; when none came within the interval, the field is read.
                if (work.TryTake(out var item, interval, stopping.Token))
                {
                    item();
                    if (work.Count > 0) continue;
                }
                if (paused) continue;
                Observe();
                nativeReader.ReadIfRequested(stopping.Token);
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
                break;
            }
            catch (Exception error) when (AccessibilityReader.IsInvalidatedRead(error))
            {
                // The field went away mid-read; the next tick reads again.
            }
            catch (Exception error)
            {
                DevelopmentDiagnostics.Error("monitor", "read_failed", $"error={error.GetType().Name}");
            }
        }
    }

    private void Observe()
    {
        var started = Stopwatch.GetTimestamp();
        var startedGeneration = Generation;
        var observation = reader.Read();
        var sample = new ObservationSample(observation, startedGeneration, started,
            Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        // A pause that came during the read drops it.
        if (paused) return;
        latest = sample;
        if (observation.Context is not null) shortcutCandidate = sample;
        // A canvas editor's collapsed proxy has no text of its own: its draft is asked for once
        // per origin, and read natively once the input has settled.
        if (observation.Snapshot is { CanonicalCollapsedCanvasProxy: true, NativeCanvasDraft: null, NativeCanvasOrigin: { } origin }
            && origin != requestedOrigin)
        {
            requestedOrigin = origin;
            NativeCanvasReadRequests.Request();
        }
    }
}
