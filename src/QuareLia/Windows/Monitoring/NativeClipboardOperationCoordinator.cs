/*
 * Serializes clipboard transactions through a one-slot semaphore and tracks the current holder by
 * a fresh Guid with a reference count. Enter, EnterAsync and TryEnterAsync take the slot, and Open
 * stamps the owner with a count of 1. WithLease and WithLeaseAsync reuse a passed lease by
 * retaining it, which adds one reference instead of waiting on the semaphore again. Release drops
 * a reference and frees the semaphore only when the current owner's count reaches zero.
 */
using System.Threading;

namespace QuareLia.Windows.Monitoring;

/// <summary>One clipboard transaction at a time across every native host; a held lease can be retained by nested work.</summary>
internal sealed class NativeClipboardOperationCoordinator
{
    private readonly SemaphoreSlim semaphore = new(1, 1);
    private readonly object sync = new();
    private Guid owner;
    private int references;

    internal static NativeClipboardOperationCoordinator Shared { get; } = new();

    internal bool IsBusy { get { lock (sync) return owner != Guid.Empty; } }

    internal async Task<Lease> EnterAsync(CancellationToken token)
    { await semaphore.WaitAsync(token).ConfigureAwait(false); return Open(token); }
    internal Lease Enter(CancellationToken token)
    { semaphore.Wait(token); return Open(token); }
    internal async Task<Lease?> TryEnterAsync(TimeSpan waitBudget, CancellationToken token)
    { if (!await semaphore.WaitAsync(waitBudget, token).ConfigureAwait(false)) return null; return Open(token); }

    private Lease Open(CancellationToken token)
    {
        var id = Guid.NewGuid(); lock (sync) { owner = id; references = 1; }
        var lease = new Lease(this, id);
        // A cancellation seen after the slot was taken disposes the lease first, so the semaphore
        // is released before the exception leaves.
        if (token.IsCancellationRequested) { lease.Dispose(); token.ThrowIfCancellationRequested(); }
        return lease;
    }

    internal T WithLease<T>(Lease? reusing, Func<Lease, T> action, CancellationToken token)
    {
        // Retain returns null when no lease is passed or the lease no longer owns this
        // coordinator, and the call then waits for the slot through Enter; otherwise disposing the
        // retained Completion gives back the extra reference.
        using var retained = reusing is null ? null : Retain(reusing);
        if (retained is not null) return action(reusing!);
        var lease = Enter(token);
        try { return action(lease); }
        finally { lease?.Dispose(); }
    }

    /// <summary>A retained outer lease keeps ownership open across the await.</summary>
    internal async Task<T> WithLeaseAsync<T>(Lease? reusing, Func<Lease, Task<T>> action, CancellationToken token)
    {
        using var retained = reusing is null ? null : Retain(reusing);
        if (retained is not null) return await action(reusing!).ConfigureAwait(false);
        using var lease = await EnterAsync(token).ConfigureAwait(false);
        return await action(lease).ConfigureAwait(false);
    }

    private Completion? Retain(Lease lease)
    {
        lock (sync)
        {
            if (!ReferenceEquals(lease.Coordinator, this) || owner != lease.Id || owner == Guid.Empty) return null;
            references++;
            return new Completion(() => Release(lease.Id));
        }
    }

    private void Release(Guid id)
    {
        // Example: Open sets the count to 1, one Retain makes 2, disposing the Completion gives 1,
        // and disposing the Lease gives 0, which clears the owner and releases the semaphore. A
        // release carrying a stale id is ignored.
        lock (sync) { if (owner != id || --references != 0) return; owner = Guid.Empty; }
        semaphore.Release();
    }

    internal sealed class Lease : IDisposable
    {
        private NativeClipboardOperationCoordinator? ownedCoordinator;

        public Lease(NativeClipboardOperationCoordinator coordinator, Guid id) { ownedCoordinator = coordinator; Id = id; }
        internal Guid Id { get; }
        internal NativeClipboardOperationCoordinator? Coordinator => Volatile.Read(ref ownedCoordinator);
        internal NativeClipboardOperationCoordinator.Completion? RetainUntilClipboardSettled() => Coordinator?.Retain(this);

        /// <summary>
        /// Exchange makes repeat disposal a no-op, so one lease releases its reference at most
        /// once; Completion.Dispose follows the same rule.
        /// </summary>
        public void Dispose() { Interlocked.Exchange(ref ownedCoordinator, null)?.Release(Id); }
    }

    internal sealed class Completion : IDisposable
    {
        private Action? completion;
        public Completion(Action finish) { completion = finish; }
        public void Dispose() { Interlocked.Exchange(ref completion, null)?.Invoke(); }
    }
}
