using System.Threading;
using PIIMasker;

namespace QuareLia.Windows.LLM;

/// <summary>
/// The <see cref="IPrivacyFilter"/> a field transaction holds: every
/// acquisition leases the current directory's <see cref="PrivacyFilter"/>.
/// Replacing the directory releases the old one after its last reader; an
/// unscannable field reports <see langword="null"/>, never a guess.
/// </summary>
/// <remarks>
/// <para>
/// One instance lives for the whole field session and is never disposed in
/// flight - the Coordinator hands the SAME reference to every transaction,
/// including abort-and-supersede replacements that overlap their
/// predecessor's awaits on the UI dispatcher. The lease pins each transaction
/// to the directory it began with, and the reader count keeps the old session
/// alive until that transaction's last inference returns.
/// </para>
/// <para>
/// Loading is DEFERRED to the first acquisition, so a session that answers
/// no field pays nothing.
/// </para>
/// </remarks>
internal sealed class FollowingPrivacyFilter : IPrivacyFilter
{
    internal const bool HeldWhileFieldFocused = true;

    private readonly object gate = new();
    private readonly Func<string?> resolve;
    private readonly Func<long> generation;
    private readonly Func<string, IPrivacyFilter> build;
    private readonly Func<bool> held;
    private readonly TimeProvider clock;
    private readonly TimeSpan idleTimeout;
    private readonly ITimer idleRelease;
    private long idleSince;
    private bool focusHeld;
    private Loaded? current;
    private long? missingAt;

    /// <summary>
    /// One privacy session's model memory dies after this long without an
    /// unfinished mask. This is the AUTOMATIC half of releasing it: a user who
    /// switches away would otherwise keep the ONNX sessions forever
    /// [fq-5-40-VK3K6gYr].
    /// </summary>
    internal static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromSeconds(60);
    internal FollowingPrivacyFilter(
        Func<string?> resolve,
        Func<long> generation,
        Func<string, IPrivacyFilter> build,
        Func<bool>? held = null,
        TimeProvider? clock = null,
        TimeSpan? idleTimeout = null)
    {
        this.resolve = resolve;
        this.generation = generation;
        this.build = build;
        this.held = held ?? (() => false);
        this.clock = clock ?? TimeProvider.System;
        this.idleTimeout = idleTimeout ?? DefaultIdleTimeout;
        // The timer holds the filter only through a weak reference, so an armed timer does not
        // keep an abandoned filter alive. It starts disarmed.
        idleRelease = this.clock.CreateTimer(
            static state =>
            {
                if (((WeakReference<FollowingPrivacyFilter>)state!).TryGetTarget(out var self))
                {
                    self.ReleaseIdle();
                }
            },
            new WeakReference<FollowingPrivacyFilter>(this),
            System.Threading.Timeout.InfiniteTimeSpan,
            System.Threading.Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Holds the model's loaded state while a styling field owns the output.
    /// Focus LOSS starts one ordinary idle-release window; re-entering the field
    /// cancels it, and only truly unused sessions are freed after the window.
    /// </summary>
    internal void HoldForFocus(bool focused)
    {
        lock (gate)
        {
            if (focusHeld == focused)
            {
                return;
            }

            focusHeld = focused;
            // Focus loss arms the window only when nobody holds a lease; otherwise the last
            // Release arms it.
            if (!focused && current is { Users: 0 })
            {
                idleSince = clock.GetTimestamp();
                idleRelease.Change(idleTimeout, System.Threading.Timeout.InfiniteTimeSpan);
            }
        }
    }

    /// <summary>
    /// The directory generation the NEXT acquisition will resolve - snapshotted
    /// by the coordinator at decision time, so a lease mid-field still holds
    /// the model of that field's span while this moves on.
    /// </summary>
    internal long ModelGeneration => generation();

    /// <summary>
    /// This is read outside the gate, so it is only a snapshot and may already be stale when it is
    /// used.
    /// </summary>
    internal bool IsLoaded => Volatile.Read(ref current) != null;

    public async Task<PrivacyMaskResult?> MaskAsync(
        IReadOnlyList<string> fields,
        CancellationToken cancellationToken)
    {
        var loaded = Acquire();
        if (loaded == null)
        {
            return null;
        }

        try
        {
            // Release sits in finally, so a cancelled or failing mask still drops its lease and
            // can dispose a retired filter.
            return await loaded.Filter.MaskAsync(fields, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Release(loaded);
        }
    }

    /// <summary>
    /// Loads and warms the CURRENT model directory, so the first masked check
    /// finds a loaded filter and pays only the per-text inference
    /// [fq-5-24-VK3K6gYr]. A missing model is not this method's problem: there
    /// is nothing to load, and the masked check that actually leases reports
    /// that outcome.
    /// </summary>
    internal async Task WarmUpAsync(CancellationToken cancellationToken = default)
    {
        var loaded = Acquire();
        if (loaded == null)
        {
            return;
        }

        try
        {
            if (loaded.Filter is PrivacyFilter warmable)
            {
                await warmable.WarmUpAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            Release(loaded);
        }
    }
    private Loaded? Acquire()
    {
        // While held reports true, every acquisition reports null without loading or touching the
        // current model.
        if (held())
        {
            return null;
        }

        IPrivacyFilter? retired = null;
        try
        {
            lock (gate)
            {
                var nextGeneration = generation();
                if (current == null || current.Generation != nextGeneration)
                {
                    // A generation already known to have no model is not resolved again until the
                    // generation changes or the idle release clears the marker.
                    if (current == null && missingAt == nextGeneration)
                    {
                        return null;
                    }

                    if (current != null)
                    {
                        // A replaced model is disposed here only if it has no readers; otherwise
                        // its last Release disposes it.
                        retired = Retire(current);
                    }

                    current = null;
                    // This is set before resolve and build run, so if either throws, this
                    // generation counts as missing until it changes.
                    missingAt = nextGeneration;
                    var modelDirectory = resolve();
                    if (modelDirectory != null)
                    {
                        current = new Loaded(build(modelDirectory), nextGeneration);
                        missingAt = null;
                    }
                }

                if (current == null)
                {
                    return null;
                }

                // Any live lease cancels a pending idle release; the last Release arms it again.
                idleRelease.Change(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
                current.Users++;
                return current;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            DevelopmentDiagnostics.ErrorLineFor("model-install", "privacy: no masker over the model: " + exception.GetType().Name);
            return null;
        }
        finally
        {
            (retired as IDisposable)?.Dispose();
        }
    }

    private void Release(Loaded loaded)
    {
        IPrivacyFilter? disposable = null;
        lock (gate)
        {
            loaded.Users--;
            if (loaded.Retired && loaded.Users == 0)
            {
                disposable = loaded.Filter;
            }

            if (ReferenceEquals(current, loaded) && loaded.Users == 0)
            {
                idleSince = clock.GetTimestamp();
                idleRelease.Change(idleTimeout, System.Threading.Timeout.InfiniteTimeSpan);
            }
        }

        (disposable as IDisposable)?.Dispose();
    }

    private void ReleaseIdle()
    {
        IPrivacyFilter? disposable = null;
        lock (gate)
        {
            // The elapsed-time check catches a timer callback that fires late, after a lease came
            // and went and restarted the window.
            if (current is null or not { Users: 0 } || focusHeld ||
                clock.GetElapsedTime(idleSince) < idleTimeout)
            {
                return;
            }

            // Timeout expiry and the lease's final decrement race. If a check
            // already acquired the model, the next release simply re-arms.
            disposable = Retire(current);
            // Clearing missingAt lets the next acquisition resolve and load again for the same
            // generation.
            current = null;
            missingAt = null;
            idleRelease.Change(System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
        }

        (disposable as IDisposable)?.Dispose();
    }

    private static IPrivacyFilter? Retire(Loaded loaded)
    {
        loaded.Retired = true;
        // A filter with readers is only marked retired here; the last Release disposes it.
        return loaded.Users == 0 ? loaded.Filter : null;
    }

    private sealed class Loaded
    {
        internal int Users;
        internal bool Retired;

        public Loaded(IPrivacyFilter filter, long generation)
        {
            Filter = filter;
            Generation = generation;
        }

        internal IPrivacyFilter Filter { get; }

        internal long Generation { get; }
    }
}
